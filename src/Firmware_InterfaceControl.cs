/*
 * Keeps the firmware-tool screen in step with the loader component, which it polls every frame
 * rather than being called by it. The loader's STATE string decides which command buttons and
 * connection text are shown. Its STATE_UI string carries one-shot results that this script turns
 * into timed popups and then clears back to empty, so each is shown once. After a successful read
 * it copies the loader's FW_INFO into the input fields, which the loader's Parsing_Info_Data reads
 * back when writing, and DEV_MODE, set by a matching password, unlocks those fields for editing.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Threading.Tasks;

public class Firmware_InterfaceControl : MonoBehaviour
{
    public Firmware_Loader firmwareLoader ;
    public Slider Slider_load_fw;
    public Button Btn_GET_INFO;
    public Button Btn_SET_INFO;
    public Button Btn_SEND_APP;
    public GameObject INFO_POPUP;
    public Text INFO_POPUP_TEXT;
    public Text Connect_state;
    public Text ID_1;
    public Text ID_2;
    public Text ID_3;
    public InputField InputField_Device_Name;
    public InputField InputField_MAC;
    public InputField InputField_REV_APP;
    public InputField InputField_REV_BOOT;
    public Button Btn_Close;
    public bool DEV_MODE;
    public Button Btn_Confirm;
    public InputField InputField_PW;
    private bool def_dev_mode = true;
    


    void Start()
    {
        def_dev_mode=true;
    }

    /// <summary>
    /// Unlocks editing when the typed password equals the decimal sum of the top bytes of the three
    /// MCU ID words, the same sum the loader sends as FW_INFO.Key. Example: top bytes 0x12, 0x34
    /// and 0x56 give 18 + 52 + 86, so the password is "156". Nothing happens until all three ID
    /// words are nonzero, and a wrong password leaves DEV_MODE as it was.
    /// </summary>
    public void Check_PW()
    {
        if((firmwareLoader.FW_INFO.ID_mcu[0]>0)&&(firmwareLoader.FW_INFO.ID_mcu[1]>0)&&(firmwareLoader.FW_INFO.ID_mcu[2]>0))
        {
            
        string def_pw = ((firmwareLoader.FW_INFO.ID_mcu[0]>> 24) + (firmwareLoader.FW_INFO.ID_mcu[1]>> 24)+(firmwareLoader.FW_INFO.ID_mcu[2]>> 24)).ToString();
        if (InputField_PW.text == def_pw)
        {
            DEV_MODE = true;
        }
        }
        else
        {
            return;
        }


    }

    


    /// <summary>
    /// Shows the popup text for delay milliseconds and then hides it. Update does not await it, so
    /// overlapping calls each hide the popup when their own delay ends.
    /// </summary>
    public async void ON_INFO_POPUP(string text,int delay)
    {


        INFO_POPUP.SetActive(true);
        INFO_POPUP_TEXT.text = text;
        await Task.Delay(delay);
        INFO_POPUP.SetActive(false);


    }

   

    void Update()
    {

        // STATE values other than these two, such as SENT or ERROR, leave the buttons and the
        // status text as they were last set.
        if(firmwareLoader.STATE== "NONE_CONNECT")
        {
        Btn_GET_INFO.gameObject.SetActive(false);
        Btn_SET_INFO.gameObject.SetActive(false);
        Btn_SEND_APP.gameObject.SetActive(false);
        }
        if(firmwareLoader.STATE== "CONNECT")
        {
        Btn_GET_INFO.gameObject.SetActive(true);
        Btn_SEND_APP.gameObject.SetActive(true);
        Btn_SET_INFO.gameObject.SetActive(true);
        }
        // This runs every frame, so the lock applied after a read lasts only while DEV_MODE is
        // false; with DEV_MODE true the fields are enabled again on the next frame.
        if(DEV_MODE == false)
        {
            InputField_Device_Name.interactable = false;
            InputField_MAC.interactable = false;
            InputField_REV_APP.interactable = false;
            InputField_REV_BOOT.interactable = false;
        }
        else
        {
            InputField_Device_Name.interactable = true;
            InputField_MAC.interactable = true;
            InputField_REV_APP.interactable = true;
            InputField_REV_BOOT.interactable = true;
       
        }
        if(firmwareLoader.STATE == "CONNECT")
        {
            Connect_state.text = "Соединение установлено";

        }
        if(firmwareLoader.STATE == "NONE_CONNECT")
        {
            Connect_state.text = "Нет соединения";

        }


            if(firmwareLoader.STATE_UI == "INFO_RECIEVED")
            {
                ON_INFO_POPUP("Конфигурация считана успешно",2000);
                // Clearing STATE_UI at once keeps the popup and the field copy from repeating on
                // later frames.
                firmwareLoader.STATE_UI ="";

                InputField_Device_Name.interactable = false;
                InputField_MAC.interactable = false;
                InputField_REV_APP.interactable = false;
                InputField_REV_BOOT.interactable = false;

                // The six MAC values are joined with dots, for example 0.128.225.1.2.3, the form
                // Parsing_Info_Data splits back on '.'.
                InputField_MAC.text = firmwareLoader.FW_INFO.MACAddr_flash[0].ToString()+"."+firmwareLoader.FW_INFO.MACAddr_flash[1].ToString()+"."+firmwareLoader.FW_INFO.MACAddr_flash[2].ToString()+"." +firmwareLoader.FW_INFO.MACAddr_flash[3].ToString()+"."+firmwareLoader.FW_INFO.MACAddr_flash[4].ToString()+"."+firmwareLoader.FW_INFO.MACAddr_flash[5].ToString();
                InputField_REV_APP.text = firmwareLoader.FW_INFO.REV_APP[0].ToString()+"."+firmwareLoader.FW_INFO.REV_APP[1].ToString()+"."+firmwareLoader.FW_INFO.REV_APP[2].ToString()+"."+firmwareLoader.FW_INFO.REV_APP[3].ToString();
                InputField_REV_BOOT.text = firmwareLoader.FW_INFO.REV_BOOT[0].ToString()+"."+firmwareLoader.FW_INFO.REV_BOOT[1].ToString()+"."+firmwareLoader.FW_INFO.REV_BOOT[2].ToString()+"."+firmwareLoader.FW_INFO.REV_BOOT[3].ToString();

                // All 20 name bytes are decoded, so padding spaces written by Parsing_Info_Data
                // stay in the text.
                InputField_Device_Name.text = System.Text.Encoding.ASCII.GetString(firmwareLoader.FW_INFO.Device_Name, 0, 20);

                ID_1.text = firmwareLoader.FW_INFO.ID_mcu[0].ToString();
                ID_2.text = firmwareLoader.FW_INFO.ID_mcu[1].ToString();
                ID_3.text = firmwareLoader.FW_INFO.ID_mcu[2].ToString();
                




            }
            if(firmwareLoader.STATE_UI == "INFO_NOT_RECIEVED")
            {
                ON_INFO_POPUP("Ошибка чтения конфигурации",2000);
                firmwareLoader.STATE_UI ="";
                InputField_Device_Name.text = "";
                InputField_REV_BOOT.text = "";
                InputField_REV_APP.text ="";
                InputField_MAC.text ="";


            }

             if((firmwareLoader.STATE_UI == "MEM_INFO_WRITED"))
            {
                ON_INFO_POPUP("Конфигурация записана успешно",2000);
                firmwareLoader.STATE_UI ="";
                
                
            }
             if((firmwareLoader.STATE_UI == "MEM_INFO_NOT_WRITED"))
            {
                ON_INFO_POPUP("Ошибка записи конфигурации",2000);
                firmwareLoader.STATE_UI ="";
                
                
            }

            if(firmwareLoader.STATE_UI == "NOT_BIN")
            {
                ON_INFO_POPUP("Не найден файл прошивки",2000);
                firmwareLoader.STATE_UI = "";
                
            }
               if(firmwareLoader.STATE_UI == "SET_CLEAR_MEM")
            {
                // Erasing gets a longer 7-second popup, and the close button stays hidden until a
                // write success or failure result shows it again.
                ON_INFO_POPUP("Пожалуйста подождите",7000);
                firmwareLoader.STATE_UI = "";
                Btn_Close.gameObject.SetActive(false);

            }

            if((firmwareLoader.STATE_UI == "MEM_APP_WRITED"))
            {
                ON_INFO_POPUP("Прошивка успешно записана, перезагрузите устройство",2000);
                firmwareLoader.STATE_UI ="";
                Btn_Close.gameObject.SetActive(true);
                
            }
             if((firmwareLoader.STATE_UI == "MEM_APP_NOT_WRITED"))
            {
                ON_INFO_POPUP("Ошибка записи, перезагрузите устройство",2000);
                firmwareLoader.STATE_UI ="";
                Btn_Close.gameObject.SetActive(true);
                
            }
         
            // SEND_APP is the one result not cleared here, so the progress bar stays visible and
            // follows percent_fw_load for as long as the loader keeps STATE_UI at SEND_APP.
            if((firmwareLoader.STATE_UI == "SEND_APP" ))
            {
               Slider_load_fw.value = firmwareLoader.percent_fw_load;
               Slider_load_fw.gameObject.SetActive(true);
            }
            else
            {
               Slider_load_fw.gameObject.SetActive(false);
            }


      

    }
}
