using System.IO;
using UnityEngine;
using UnityEngine.UI;
using System;


public class Import_Configuration : MonoBehaviour
{
    /// <summary>
    /// Table whose rows are deleted before an import and rebuilt from ARRAY_req.
    /// </summary>
    public ScrollView_Control Table_Control;
    public Settings_Control SETTINGS;
    /// <summary>
    /// Holds the input fields and dropdowns that the imported settings are written into.
    /// </summary>
    public Interface_Control InterFaceControl;

    /// <summary>
    /// One imported request row, every field kept as raw CSV text except CLEAR_BUFF, which holds
    /// the action already mapped to "0", "1" or "2".
    /// </summary>
    [Serializable]
    public struct MODBUS_TCP_REQ
    {
        public string ADR;
        public string FC;
        public string ADR_FIRST_REG;
        public string NUMBER_REG;
        public string SET_ATTEMPT;
        public string SET_TIMEOUT;
        public string CLEAR_BUFF;

    };
    /// <summary>
    /// Fixed at 100 slots. A file with more non-empty rows throws inside the try when C reaches
    /// 100, so nothing is applied to the form or table.
    /// </summary>
    public MODBUS_TCP_REQ[] ARRAY_req = new MODBUS_TCP_REQ[MAX_REQ];

    private string filename;
    private string config_string;
    private string IP;
    private string MASK;
    private string GATEWAY;
    private string SPEED;
    private string PARITY;
    private string STOPBIT;
    private string PeriodSP;
    /// <summary>
    /// False means the next call reads the file; true means the next call adds rows from ARRAY_req.
    /// </summary>
    private bool delay;
    /// <summary>
    /// Number of non-empty request rows from the last parse, read again by the adding step in a
    /// later call.
    /// </summary>
    private int C_req;
    private const int MAX_REQ = 100;
    // Start is called before the first frame update
    void Start()
    {
    }

    void Update()
    {
    }

    /// <summary>
    /// Loads the whole file into config_string; the path is always config.csv directly under
    /// Application.dataPath.
    /// </summary>
    void Open_File()
    {
        String fileName = UnityEngine.Application.dataPath + "/config.csv";
        config_string = File.ReadAllText(fileName);
    }

    /// <summary>
    /// First call with delay false parses the file and fills the form. If the table already holds
    /// requests it deletes them and returns with delay set; the next call then adds the imported
    /// rows, C_req keeping their count between the two calls.
    /// </summary>
    public async void Parsing_data_Import()
    {
        
        int C = 0;

        if (!delay)
        {
            Open_File();
                try
                {
                // Dropping carriage returns first lets CRLF files split on '\n' alone and lets
                // empty rows compare equal to "".
                config_string = config_string.Replace("\r", "");
                string[] Config_data = config_string.Split('\n');
                    IP = Config_data[0].Substring(3);
                    MASK = Config_data[1].Substring(5);
                    GATEWAY = Config_data[2].Substring(8);
                    SPEED = Config_data[3].Substring(12);
                    PARITY = Config_data[4].Substring(13);
                    // The parity word becomes the code 1, 2 or 3 that the dropdown mapping below
                    // checks. Any other text is kept unchanged and matches none of them, so the
                    // parity dropdown keeps its value.
                    if (PARITY == "NONE")
                    {
                        PARITY = "1";
                    }
                    if (PARITY == "EVEN")
                    {
                        PARITY = "2";
                    }
                    if (PARITY == "ODD")
                    {
                        PARITY = "3";
                    }
                    STOPBIT = Config_data[5].Substring(15);
                    PeriodSP = Config_data[6].Substring(15);

                    // Request rows start at line 10, after seven settings lines and three more.
                    // A file of 14 lines gives 4 rows, whether or not it ends in a newline.
                    C_req = Config_data.Length - 10;
                    // C_lines keeps the starting count because C_req shrinks inside the loop. A
                    // file of fewer than 11 lines gives zero or less, so neither loop runs and no
                    // rows are added later.
                    int C_lines = C_req;
                    for (C = 0; C < C_lines; C++)
                    {
                        // Fully empty CSV rows of eight commas, and the empty line after a
                        // trailing newline, are subtracted from the count.
                        if(Config_data[10+C] == ",,,,,,,," || Config_data[10+C] == "")
                        {
                            C_req--;
                        }
                    }
                    int C_line = 10;
                    for (C = 0; C < C_req; C++)
                    {
                        // Empty rows are stepped over wherever they stand in the list.
                        while (Config_data[C_line] == ",,,,,,,," || Config_data[C_line] == "")
                        {
                            C_line++;
                        }
                        // Field 0 is not read. Fields 1 to 7 are address, function code, first
                        // register, register count, attempts, timeout and action. A row with fewer
                        // than eight fields throws when a missing field is read, ending the import
                        // in the catch.
                        string[] param_field = Config_data[C_line].Split(',');
                        C_line++;
                        ARRAY_req[C].ADR = param_field[1];
                        ARRAY_req[C].ADR_FIRST_REG = param_field[3];
                        ARRAY_req[C].NUMBER_REG = param_field[4];
                        ARRAY_req[C].SET_ATTEMPT = param_field[5];
                        ARRAY_req[C].FC = param_field[2];
                        ARRAY_req[C].SET_TIMEOUT = param_field[6];
                        // SAVE and DELETE are actions 0 and 1; any other word, or none, is action
                        // 2, which has no word of its own.
                        ARRAY_req[C].CLEAR_BUFF = "2";
                        if (param_field[7] == "SAVE")
                        {
                            ARRAY_req[C].CLEAR_BUFF = "0";
                        }
                        if (param_field[7] == "DELETE")
                        {
                            ARRAY_req[C].CLEAR_BUFF = "1";
                        }
                    }
                }
                catch (Exception e)
                {
                    // A file that does not parse leaves the form and the table as they are.
                    return;
                }


            // Speed, stop bits, poll period and parity code are matched as exact strings to
            // dropdown indexes; a value with no match leaves that dropdown as it was.
            InterFaceControl.InputField_IP.text = IP;
            InterFaceControl.InputField_MASK.text = MASK;
            InterFaceControl.InputField_GATEWAY.text = GATEWAY;
            if (SPEED == "4800")
            {
                InterFaceControl.Dropdown_SPEED.value = 0;
            }
            if (SPEED == "9600")
            {
                InterFaceControl.Dropdown_SPEED.value = 1;
            }
            if (SPEED == "14400")
            {
                InterFaceControl.Dropdown_SPEED.value = 2;
            }
            if (SPEED == "19200")
            {
                InterFaceControl.Dropdown_SPEED.value = 3;
            }
            if (SPEED == "28800")
            {
                InterFaceControl.Dropdown_SPEED.value = 4;
            }
            if (SPEED == "38400")
            {
                InterFaceControl.Dropdown_SPEED.value = 5;
            }
            if (SPEED == "57600")
            {
                InterFaceControl.Dropdown_SPEED.value = 6;
            }
            if (SPEED == "115200")
            {
                InterFaceControl.Dropdown_SPEED.value = 7;
            }
            if (PARITY == "1")
            {
                InterFaceControl.Dropdown_PARITY.value = 0;
            }
            if (PARITY == "2")
            {
                InterFaceControl.Dropdown_PARITY.value = 1;
            }
            if (PARITY == "3")
            {
                InterFaceControl.Dropdown_PARITY.value = 2;
            }
            if (STOPBIT == "1")
            {
                InterFaceControl.Dropdown_STOP_BIT.value = 0;
            }
            if (STOPBIT == "2")
            {
                InterFaceControl.Dropdown_STOP_BIT.value = 1;
            }
            if (PeriodSP == "20")
            {
                InterFaceControl.Dropdown_PERIOD_SP.value = 0;
            }
            if (PeriodSP == "50")
            {
                InterFaceControl.Dropdown_PERIOD_SP.value = 1;
            }
            if (PeriodSP == "100")
            {
                InterFaceControl.Dropdown_PERIOD_SP.value = 2;
            }
            if (PeriodSP == "250")
            {
                InterFaceControl.Dropdown_PERIOD_SP.value = 3;
            }
            if (PeriodSP == "500")
            {
                InterFaceControl.Dropdown_PERIOD_SP.value = 4;
            }
            if (PeriodSP == "1000")
            {
                InterFaceControl.Dropdown_PERIOD_SP.value = 5;
            }
            if (PeriodSP == "1500")
            {
                InterFaceControl.Dropdown_PERIOD_SP.value = 6;
            }
            if (PeriodSP == "2000")
            {
                InterFaceControl.Dropdown_PERIOD_SP.value = 7;
            }
            if (PeriodSP == "3000")
            {
                InterFaceControl.Dropdown_PERIOD_SP.value = 8;
            }

            C = 0;
            // DELETE_REQ is called for each index from 0 up to NUMBER_REQ. The imported rows then
            // wait in ARRAY_req and C_req until the next call.
            if (Table_Control.NUMBER_REQ > 0)
            {
                for (C = 0; C < Table_Control.NUMBER_REQ; C++)
                {
                    Table_Control.DELETE_REQ(C);
                }
                delay = true;
                return;
            }
            // With an empty table, delay is set and the block below runs in this same call,
            // because it tests delay again rather than being an else branch.
            delay = true;

        }
        if (delay)
        {
            // Cleared before adding, so the call after this one reads the file again.
            delay = false;
            for (C = 0; C < C_req; C++)
            {
                // Each row is appended, then filled by index C. Fields are parsed as integers only
                // here, so text int.Parse rejects throws during this pass, after the rows before
                // it have been added.
                Table_Control.ADD_REQ();
                Table_Control.ADD_REQ_DATA(C, int.Parse(ARRAY_req[C].ADR), int.Parse(ARRAY_req[C].FC), int.Parse(ARRAY_req[C].ADR_FIRST_REG), int.Parse(ARRAY_req[C].NUMBER_REG), int.Parse(ARRAY_req[C].SET_ATTEMPT), int.Parse(ARRAY_req[C].SET_TIMEOUT), int.Parse(ARRAY_req[C].CLEAR_BUFF));
            }
        }
    }
}
