/*
 * Runs the main screen each frame from the string states published by TCP_Control. While a
 * connection is up, it starts a device search, turns it into a one-shot settings command and then
 * a request-table command. When STATE_UI reports an answer, it copies the held values into the
 * form or table and clears STATE_UI to "". The connection state also sets the status label and
 * lock flags, which decide at the end of Update which buttons are shown. Button handlers show a
 * shared popup, call the export and import components, or wait on STATE_UI for a save result.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Threading.Tasks;

public class Interface_Control : MonoBehaviour
{
    public Settings_Control SETTINGS;
    public ScrollView_Control Table_Control;
    public Export_Configuration Export_Control;
    public Import_Configuration Import_Control;
    /// <summary>
    /// Source of STATE for the connection and STATE_UI for one-shot answers, and target of the
    /// CMD_RECV_INFO and CMD_RECV_REQ flags.
    /// </summary>
    public TCP_Control TCP_CONTROL;
    public Text Label_State;

    public InputField InputField_IP;
    public InputField InputField_MASK;
    public InputField InputField_GATEWAY;
    public InputField InputField_ID;


    public Dropdown Dropdown_SPEED;
    public Dropdown Dropdown_PARITY;
    public Dropdown Dropdown_STOP_BIT;
    public Dropdown Dropdown_PERIOD_SP;


    public Text Label_PERIOD_SP;


    public GameObject BUTTON_SEARCH;
    public GameObject BUTTON_SAVE_SETTINGS;
    public GameObject BUTTON_SAVE_REQUESTS;
    public GameObject BUTTON_ADD_REQ;
    public GameObject BUTTON_Export;
    public GameObject BUTTON_Import;
    public GameObject INFO_POPUP;

    public Text INFO_POPUP_TEXT;


    /// <summary>
    /// Lock flags: true hides the matching button when Update applies the locks at its end.
    /// </summary>
    private bool LOCK_BTN_SEARCH = false;
    private bool LOCK_BTN_SAVE_SETTINGS = true;
    private bool LOCK_BTN_SAVE_REQUESTS = true;
    private bool LOCK_BTN_EXPORT = true;
    private bool LOCK_TCP_GROUP = true;
    private bool LOCK_RTU_GROUP = true;
    private bool LOCK_BTN_ADD_REQ = true;
    private bool LOCK_BTN_Export = true;
    private bool LOCK_BTN_Import = true;


    //Переменные для дейтаграммы регистров слейва
    public bool NEED_SETINGS;
    /// <summary>
    /// NEED_REQ is set when settings arrive and cleared once CMD_RECV_REQ is raised, so the table
    /// request follows the settings answer.
    /// </summary>
    public bool NEED_REQ;
    public bool NEED_STATE;

    /// <summary>
    /// Latched when each answer arrives and cleared only when TCP_ON goes false; while either is
    /// set, no new search starts.
    /// </summary>
    public bool SETTINGS_RECIEVED;
    public bool REQ_RECIEVED;

    public string state_save_req;
    public string state_save_settings;
    /// <summary>
    /// Number of rows placed from ARRAY_REQ at the last table fill, read again when a state answer
    /// arrives.
    /// </summary>
    private int C_REQ;

    /// <summary>
    /// Settings copied into the form when STATE_UI is INFO_RECIEVED; PARITY is compared as the code
    /// "1", "2" or "3", not as a word.
    /// </summary>
    public string IP;
    public string MASK;
    public string GATEWAY;
    public string SPEED;
    public string STOP_BIT;
    public string PARITY;
    public string PERIOD_SP;

    
    private const int MAX_REQ = 100;

    /// <summary>
    /// Integer form of a request row plus STATE and the register buffer REGS, unlike the all-string
    /// row used by Import_Configuration.
    /// </summary>
    [System.Serializable]
    public struct MODBUS_TCP_REQ
    {
        public int ADR;
        public int FC;
        public int ADR_FIRST_REG;
        public int NUMBER_REG;
        public int SET_ATTEMPT;
        public int SET_TIMEOUT;
        public int CLEAR_BUFF;
        public int STATE;
        public List<int> REGS;

    };
    public MODBUS_TCP_REQ[] ARRAY_REQ = new MODBUS_TCP_REQ[MAX_REQ];

    void Start()
    {
        // Each slot holds the values of up to 125 registers, the largest count the table accepts.
        for (int i = 0; i < MAX_REQ; i++)
        {
            ARRAY_REQ[i].REGS = new List<int>(new int[125]);
        }
    }

    /// <summary>
    /// The flag checks come before the blocks that consume STATE_UI because those blocks clear it
    /// to "" in the same frame, and a later check would miss the answer.
    /// </summary>
    void Update()
    {

        // Losing the link resets every search flag, so the next CONNECT starts a fresh search
        // through the condition below.
        if (!TCP_CONTROL.TCP_ON)
        {
            NEED_SETINGS = false;
            NEED_REQ = false;
            NEED_STATE = false;

            SETTINGS_RECIEVED = false;
            REQ_RECIEVED = false;
        }

        // Starts a search while connected with nothing asked for or received yet. The settings
        // request still on its way, or its answer not yet taken below, keeps a second one back.
        if (!SETTINGS_RECIEVED && !REQ_RECIEVED && !NEED_SETINGS && !NEED_REQ && TCP_CONTROL.STATE == "CONNECT" && !TCP_CONTROL.CMD_RECV_INFO && TCP_CONTROL.STATE_UI != "INFO_RECIEVED")
        {
            SEARCH_DEVICE();
        }

        if (NEED_SETINGS)
        {
            // NEED_SETINGS becomes a single CMD_RECV_INFO command the frame after SEARCH_DEVICE
            // sets it.
            NEED_SETINGS = false;
            TCP_CONTROL.CMD_RECV_INFO = true;
        }
        // Seen in the same frame as the form fill further down, which then clears STATE_UI. The
        // NEED_REQ set here lets the next block raise the table request at once.
        if (TCP_CONTROL.STATE_UI == "INFO_RECIEVED")
        {
            SETTINGS_RECIEVED = true;
            NEED_REQ = true;
        }

        if (NEED_REQ && SETTINGS_RECIEVED)
        {
            NEED_REQ = false;
            TCP_CONTROL.CMD_RECV_REQ = true;
        }
        if (TCP_CONTROL.STATE_UI == "REQ_RECIEVED")
        {
            REQ_RECIEVED = true;
        }

        // Only CONNECT and NONE_CONNECT change the label and locks; any other STATE leaves both as
        // the last of these two set them.
        if (TCP_CONTROL.STATE == "CONNECT")
        {
            Label_State.fontSize = 20;
            Label_State.text = "Подключено";
            LOCK_BTN_SAVE_REQUESTS = false;
            LOCK_BTN_SAVE_SETTINGS = false;
            LOCK_TCP_GROUP = false;
            LOCK_RTU_GROUP = false;

            LOCK_BTN_Export = false;
            LOCK_BTN_Import = false;
            LOCK_BTN_ADD_REQ = false;
            LOCK_BTN_EXPORT = false;
        }
        if (TCP_CONTROL.STATE == "NONE_CONNECT")
        {
            Label_State.fontSize = 20;
            Label_State.text = "Нет соединения";
            LOCK_BTN_Export = true;
            LOCK_BTN_Import = true;
            LOCK_BTN_ADD_REQ = true;
            LOCK_BTN_EXPORT = true;
            LOCK_BTN_SAVE_SETTINGS = true;
            LOCK_BTN_SAVE_REQUESTS = true;
        }

        // Same exact-string mapping to dropdown indexes as the import; unmatched values leave a
        // dropdown unchanged.
        if (TCP_CONTROL.STATE_UI == "INFO_RECIEVED")
        {
            InputField_IP.text = IP;
            InputField_MASK.text = MASK;
            InputField_GATEWAY.text = GATEWAY;
            if (SPEED == "4800")
            {
                Dropdown_SPEED.value = 0;
            }
            if (SPEED == "9600")
            {
                Dropdown_SPEED.value = 1;
            }
            if (SPEED == "14400")
            {
                Dropdown_SPEED.value = 2;
            }
            if (SPEED == "19200")
            {
                Dropdown_SPEED.value = 3;
            }
            if (SPEED == "28800")
            {
                Dropdown_SPEED.value = 4;
            }
            if (SPEED == "38400")
            {
                Dropdown_SPEED.value = 5;
            }
            if (SPEED == "57600")
            {
                Dropdown_SPEED.value = 6;
            }
            if (SPEED == "115200")
            {
                Dropdown_SPEED.value = 7;
            }
            if (PARITY == "1")
            {
                Dropdown_PARITY.value = 0;
            }
            if (PARITY == "2")
            {
                Dropdown_PARITY.value = 1;
            }
            if (PARITY == "3")
            {
                Dropdown_PARITY.value = 2;
            }
            if (STOP_BIT == "1")
            {
                Dropdown_STOP_BIT.value = 0;
            }
            if (STOP_BIT == "2")
            {
                Dropdown_STOP_BIT.value = 1;
            }
            if (PERIOD_SP == "20")
            {
                Dropdown_PERIOD_SP.value = 0;
            }
            if (PERIOD_SP == "50")
            {
                Dropdown_PERIOD_SP.value = 1;
            }
            if (PERIOD_SP == "100")
            {
                Dropdown_PERIOD_SP.value = 2;
            }
            if (PERIOD_SP == "250")
            {
                Dropdown_PERIOD_SP.value = 3;
            }
            if (PERIOD_SP == "500")
            {
                Dropdown_PERIOD_SP.value = 4;
            }
            if (PERIOD_SP == "1000")
            {
                Dropdown_PERIOD_SP.value = 5;
            }
            if (PERIOD_SP == "1500")
            {
                Dropdown_PERIOD_SP.value = 6;
            }
            if (PERIOD_SP == "2000")
            {
                Dropdown_PERIOD_SP.value = 7;
            }
            if (PERIOD_SP == "3000")
            {
                Dropdown_PERIOD_SP.value = 8;
            }

            // Clearing STATE_UI marks the answer as taken, so each block below also runs once per
            // answer.
            TCP_CONTROL.STATE_UI = "";
        }

        if (TCP_CONTROL.STATE_UI == "REQ_RECIEVED")
        {
            // Filling only an empty table keeps a repeated answer from doubling the rows. Slots
            // with ADR from 1 to 254 are counted across all 100, then rows are taken from slot 0
            // onward, so valid slots are expected first. ADR values 3, 4, 0 and so on give C_REQ 2
            // and rows from slots 0 and 1.
            if (Table_Control.content.transform.childCount == 0)
            {
                int C = 0;
                C_REQ = 0;
                for (C = 0; C < MAX_REQ; C++)
                {
                    if (ARRAY_REQ[C].ADR >= 1 && ARRAY_REQ[C].ADR < 255)
                    {
                        C_REQ++;
                    }
                }
                if (C_REQ > 0)
                {
                    for (int i = 0; i < C_REQ; i++)
                    {
                        Table_Control.ADD_REQ();
                        Table_Control.ADD_REQ_DATA(i, ARRAY_REQ[i].ADR, ARRAY_REQ[i].FC, ARRAY_REQ[i].ADR_FIRST_REG, ARRAY_REQ[i].NUMBER_REG, ARRAY_REQ[i].SET_ATTEMPT, ARRAY_REQ[i].SET_TIMEOUT, ARRAY_REQ[i].CLEAR_BUFF);
                    }
                }
            }

            TCP_CONTROL.STATE_UI = "";
        }
        if (TCP_CONTROL.STATE_UI == "STATE_RECIEVED")
        {
            if (Table_Control.content.transform.childCount > 1 && C_REQ > 0)
            {
                for (int i = 0; i < C_REQ; i++)
                {
                    ARRAY_REQ[i].STATE = ARRAY_REQ[i].STATE;
                }
                
            }

            TCP_CONTROL.STATE_UI = "";
        }

        if (TCP_CONTROL.STATE_UI == "ERROR_IN_TABLE")
        {
            ERROR_IN_TABLE();
            TCP_CONTROL.STATE_UI = "";
        }

        // Locks are applied last, after the connection checks above have set them this frame.
        if (LOCK_BTN_Export)
        {
            BUTTON_Export.SetActive(false);
        }
        else
        {
            BUTTON_Export.SetActive(true);
        }
        if (LOCK_BTN_Import)
        {
            BUTTON_Import.SetActive(false);
        }
        else
        {
            BUTTON_Import.SetActive(true);
        }
        
        if (LOCK_BTN_SAVE_REQUESTS)
        {
            BUTTON_SAVE_REQUESTS.SetActive(false);
        }
        else
        {
            BUTTON_SAVE_REQUESTS.SetActive(true);
        }
        if (LOCK_BTN_SAVE_SETTINGS)
        {
            BUTTON_SAVE_SETTINGS.SetActive(false);
        }
        else
        {
            BUTTON_SAVE_SETTINGS.SetActive(true);
        }
        if (LOCK_BTN_ADD_REQ)
        {
            BUTTON_ADD_REQ.SetActive(false);
        }
        else
        {
            BUTTON_ADD_REQ.SetActive(true);
        }
        // The period label switches between its two captions depending on whether the table has
        // any rows.
        if(Table_Control.NUMBER_REQ == 0)
        {
            Label_PERIOD_SP.text = "Ожидание ответа";
        }
        else
        {
            Label_PERIOD_SP.text = "Период опроса"; 
        }
    }
    /// <summary>
    /// Shows the table-error message for 1.5 s. INFO_POPUP is one object for every message, so
    /// whichever pending delay ends first hides it, whatever text it then shows.
    /// </summary>
    public async void ERROR_IN_TABLE()
    {
        ON_INFO_POPUP("Проверьте запросы на корректность");
        await Task.Delay(1500);
        INFO_POPUP.SetActive(false);
    }
    /// <summary>
    /// Opens the popup with the given text and leaves it open; each caller hides it after its own
    /// delay.
    /// </summary>
    public async void ON_INFO_POPUP(string text)
    {
        INFO_POPUP.SetActive(true);
        INFO_POPUP_TEXT.text = text;

    }
    /// <summary>
    /// Update turns the NEED_SETINGS set here into the settings command. The popup closes after 6 s
    /// whether or not an answer came.
    /// </summary>
    public async void SEARCH_DEVICE()
    {

        ON_INFO_POPUP("Идёт поиск...");
        NEED_SETINGS = true;
        await Task.Delay(6000);
        INFO_POPUP.SetActive(false);

    }
    /// <summary>
    /// Waits 100 ms before and after the export call.
    /// </summary>
    public async void BTN_EXPORT_CLICK()
    {
        await Task.Delay(100);
        Export_Control.Parsing_data_Export();
        await Task.Delay(100);
        // The message appears only after the export call has returned and the second delay has
        // passed, then hides after 1 s.
        INFO_POPUP_TEXT.text = "Экспорт завершен";
        INFO_POPUP.SetActive(true);
        await Task.Delay(1000);
        INFO_POPUP.SetActive(false);
    }
    public async void BTN_IMPORT_CLICK()
    {
        await Task.Delay(100);
        // Parsing_data_Import returns void, so this method cannot tell whether the import filled
        // the table or only cleared it.
        Import_Control.Parsing_data_Import();
        await Task.Delay(100);
    }

    public void BTN_ADD_REQ()
    {
        Table_Control.ADD_REQ();
    }
    //ОБРАБОТКА НАЖАТИЯ ПО КНОПКАМ
    public async void BTN_SAVE_SETTINGS()
    {
        // Nothing here sends the settings; the method only waits for STATE_UI to hold a result.
        ON_INFO_POPUP("Запись настроек...");

        // Polls every 100 ms until the TCP side reports success or failure, as
        // BTN_SAVE_REQUESTS does.
        while (TCP_CONTROL.STATE_UI != "INFO_SENDED" && TCP_CONTROL.STATE_UI != "INFO_NOT_SENDED")
        {
            // Update clears only other STATE_UI values, so INFO_SENDED and INFO_NOT_SENDED stay
            // set for this loop to read. With no timeout, the popup stays until one of them
            // appears.
            await Task.Delay(100);
        }
        if (TCP_CONTROL.STATE_UI == "INFO_SENDED")
        {
            INFO_POPUP_TEXT.text = "Настройки записаны";
        }
        if (TCP_CONTROL.STATE_UI == "INFO_NOT_SENDED")
        {
            INFO_POPUP_TEXT.text = "Ошибка записи настроек";
        }
        // Cleared after the result is read, so a later save waits for a fresh result.
        TCP_CONTROL.STATE_UI = "";
        await Task.Delay(1500);
        INFO_POPUP.SetActive(false);
    }
    public async void BTN_SAVE_REQUESTS()
    {
        ON_INFO_POPUP("Запись запросов...");

        // Same wait as the settings save, on REQ_SENDED and REQ_NOT_SENDED, which Update also
        // leaves untouched.
        while (TCP_CONTROL.STATE_UI != "REQ_SENDED" && TCP_CONTROL.STATE_UI != "REQ_NOT_SENDED")
        {
            await Task.Delay(100);
        }
        if (TCP_CONTROL.STATE_UI == "REQ_SENDED")
        {
            INFO_POPUP_TEXT.text = "Запросы записаны";
        }
        if (TCP_CONTROL.STATE_UI == "REQ_NOT_SENDED")
        {
            INFO_POPUP_TEXT.text = "Ошибка записи запросов";
        }

        TCP_CONTROL.STATE_UI = "";
        await Task.Delay(1500);
        INFO_POPUP.SetActive(false);
    }
}
