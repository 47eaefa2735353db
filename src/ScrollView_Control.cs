/*
 * Keeps a scrollable table of request rows, one child of content per row, in step with two request
 * arrays. Each frame it renumbers the rows and shows each row's status from
 * InterFaceControl.ARRAY_REQ. It also hands each row a block of memory addresses from two running
 * counters, then builds and fills the row's register dropdown with the values read back. ADD_REQ,
 * ADD_REQ_DATA and the click handlers add, fill, move and delete rows, which are found by sibling
 * index, so moving one changes its number and the addresses of the rows after it. CHECK_TABLE_REQ
 * reads every row back, marks bad fields red, and writes the values as numbers into
 * InterFaceControl.ARRAY_REQ and as text into ARRAY_REQ.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ScrollView_Control : MonoBehaviour
{
    /// <summary>
    /// Holds the shared request array whose STATE and REGS are shown here and whose settings
    /// CHECK_TABLE_REQ writes; row i of the table uses entry i.
    /// </summary>
    public Interface_Control InterFaceControl;
    public GameObject scrollview;
    public GameObject content;
    private Transform content_transform;
    private Transform scrollview_transform;
    private GameObject REQ;
    private GameObject obj_N;
    private GameObject obj_N_Text;
    private GameObject obj_STATE;
    private GameObject obj_STATE_Text;
    private Dropdown DropDown_REGS;
    private Text Text_NUMBER_REQ;
    private Text Text_STATE_REQ;

    /// <summary>
    /// Row count cached by several methods. Update_STATE_REQ reads it without setting it, so it
    /// relies on its caller having set it first.
    /// </summary>
    private int childCount;
    /// <summary>
    /// Number of invalid fields found by the last CHECK_TABLE_REQ.
    /// </summary>
    private int STATE_CHECK_REQ;
    /// <summary>
    /// Number of rows, set each frame by Update_N_ACTIVE_STATE and again by CHECK_TABLE_REQ.
    /// </summary>
    public int NUMBER_REQ;

    /// <summary>
    /// Normal field background. CHECK_TABLE_REQ puts it back on valid fields and uses red for
    /// invalid ones.
    /// </summary>
    private Color32 Color_cell = new Color32(37, 42, 74, 255);

    /// <summary>
    /// Text copy of one row's settings. Serializable lets Unity serialize the struct.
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
        public string ADR_TCP;
    }

    /// <summary>
    /// Row limit: ADD_REQ stops adding at this count, and CHECK_TABLE_REQ clears this many entries
    /// of the shared array.
    /// </summary>
    private const int MAX_REQ=100;
    /// <summary>
    /// One text entry per row, indexed like the rows; CHECK_TABLE_REQ fills the settings and
    /// Update_MEM fills ADR_TCP with the row's memory address.
    /// </summary>
    public MODBUS_TCP_REQ[] ARRAY_REQ = new MODBUS_TCP_REQ[MAX_REQ];

    /// <summary>
    /// Caches the two transforms and sets the address counters to their bases before the first
    /// Update.
    /// </summary>
    private void Start()
    {
        content_transform = content.transform;
        scrollview_transform = scrollview.transform;


        DATA_INPUT = 45000;
        DATA_OUTPUT = 46000;

        COUNT_REG_INPUT = 0;
        COUNT_REG_OUTPUT = 0;
    }
    private void Update()
    {
        // Runs before Update_MEM, so the row numbers the click handlers read are current when the
        // rows are next touched.
        Update_N_ACTIVE_STATE();
        Update_MEM();
    }
    /// <summary>
    /// Builds the register dropdown for row i, and builds it anew when the number of words it
    /// needs has changed since. Bit functions get one option per 16 bits, rounded up, in the same
    /// way GET_MEM_MAP counts words.
    /// </summary>
    public void CREATE_REGS_FIELDS(int i, int FC, int COUNT_REG)
    {
        childCount = content.transform.childCount;
        REQ = content.transform.GetChild(i).gameObject;
        DropDown_REGS = REQ.transform.GetChild(10).GetComponent<Dropdown>();
        // Child 9 holds the memory address that Update_MEM has just written.
        int ADR_FIRST_REG = int.Parse(REQ.transform.GetChild(9).GetChild(0).GetComponent<Text>().text);
        
        {
            Int32 COUNT_INDEX = 0;
            switch (FC)
            {
                case 1:
                case 2:
                case 5:
                case 15:
                    {
                        // Worked example: 20 coils give 20 % 16 = 4, so COUNT_REG becomes 20 / 16
                        // + 1 = 2; the next test then sees 2 % 16 = 2 and leaves it at 2.
                        if (COUNT_REG % 16 >= 1) COUNT_REG = COUNT_REG / 16 + 1;
                        if (COUNT_REG % 16 == 0) COUNT_REG = COUNT_REG / 16;
                        break;
                    }
            }

            // A list that already holds as many options as words is kept; any other is rebuilt.
            if (DropDown_REGS.options.Count == COUNT_REG) return;
            DropDown_REGS.options.Clear();

            // Each option is labelled with its word address, the row's first address plus the
            // option index, such as 45010-> and 45011->. FILL_DATA_REGS then rewrites these labels
            // with values. A function code outside the listed ones adds no option.
            while (COUNT_INDEX < COUNT_REG)
            {
                switch (FC)
                {
                    case 1:
                    case 5:
                    case 15: { DropDown_REGS.options.Add(new Dropdown.OptionData((ADR_FIRST_REG + COUNT_INDEX).ToString() + "->")); break; }
                }
                if (FC == 2) { DropDown_REGS.options.Add(new Dropdown.OptionData((ADR_FIRST_REG + COUNT_INDEX).ToString() + "->")); }
                if (FC == 4) { DropDown_REGS.options.Add(new Dropdown.OptionData((ADR_FIRST_REG + COUNT_INDEX).ToString() + "->")); }
                switch (FC)
                {
                    case 3:
                    case 6:
                    case 16: { DropDown_REGS.options.Add(new Dropdown.OptionData((ADR_FIRST_REG + COUNT_INDEX).ToString() + "->")); break; }
                }
                COUNT_INDEX += 1;
            }
        }
    }
    /// <summary>
    /// Rewrites row i's dropdown labels as address = value from InterFaceControl.ARRAY_REQ[i].REGS,
    /// one per word, using the options CREATE_REGS_FIELDS made just before. Register functions use
    /// COUNT_REG as given; bit functions use the word count.
    /// </summary>
    public void FILL_DATA_REGS(int i, int FC, int COUNT_REG)
    {
        childCount = content.transform.childCount;
        REQ = content.transform.GetChild(i).gameObject;
        DropDown_REGS = REQ.transform.GetChild(10).GetComponent<Dropdown>();
        
        // Any exception, such as a non-numeric address or fewer REGS entries or options than
        // words, is swallowed and stops the fill there. Labels already rewritten keep their new
        // text and later ones keep the old.
        try
        {
            int ADR_FIRST_REG = int.Parse(REQ.transform.GetChild(9).GetChild(0).GetComponent<Text>().text);
            // With no values read yet, the labels stay as CREATE_REGS_FIELDS built them.
            if (InterFaceControl.ARRAY_REQ[i].REGS.Count > 0)
            {
                int COUNT_INDEX = 0;
                if (FC == 4 || FC == 3 || FC == 6 || FC == 16)
                {
                    while (COUNT_INDEX < COUNT_REG)
                    {
                        if (FC == 4) { DropDown_REGS.options[COUNT_INDEX].text = (ADR_FIRST_REG + COUNT_INDEX).ToString() + " = " + InterFaceControl.ARRAY_REQ[i].REGS[COUNT_INDEX].ToString(); }
                        switch (FC)
                        {
                            case 3:
                            case 6:
                            case 16: { DropDown_REGS.options[COUNT_INDEX].text = (ADR_FIRST_REG + COUNT_INDEX).ToString() + " = " + InterFaceControl.ARRAY_REQ[i].REGS[COUNT_INDEX].ToString(); break; }
                        }
                        // Called after each label so the closed dropdown's caption shows the new
                        // text of the selected option.
                        DropDown_REGS.RefreshShownValue();
                        COUNT_INDEX += 1;
                    }
                }
                else
                {
                    if (FC == 1 || FC == 2 || FC == 5 || FC == 15)
                    {
                        // Same word count as in CREATE_REGS_FIELDS, so option index and REGS index
                        // match word for word.
                        if (COUNT_REG % 16 >= 1) COUNT_REG = COUNT_REG / 16 + 1;
                        if (COUNT_REG % 16 == 0) COUNT_REG = COUNT_REG / 16;
                        while (COUNT_INDEX < COUNT_REG)
                        {
                            if (FC == 2) { DropDown_REGS.options[COUNT_INDEX].text = (ADR_FIRST_REG + COUNT_INDEX).ToString() + " = " + InterFaceControl.ARRAY_REQ[i].REGS[COUNT_INDEX].ToString(); }
                            switch (FC)
                            {
                                case 1:
                                case 5:
                                case 15: { DropDown_REGS.options[COUNT_INDEX].text = (ADR_FIRST_REG + COUNT_INDEX).ToString() + " = " + InterFaceControl.ARRAY_REQ[i].REGS[COUNT_INDEX].ToString(); break; }
                            }
                            DropDown_REGS.RefreshShownValue();
                            COUNT_INDEX += 1;
                        }
                    }
                }
            }
        }
        catch { }
    }
    /// <summary>
    /// Sets the status label of every row, not only the one at child, from the STATE of the same
    /// index in InterFaceControl.ARRAY_REQ. The loop bound comes from the childCount field.
    /// </summary>
    private void Update_STATE_REQ(int child)
    {
        for (int i = 0; i < childCount; i++)
        {
            REQ = content.transform.GetChild(i).gameObject;
            obj_N = REQ.transform.GetChild(0).gameObject;
            obj_STATE = REQ.transform.GetChild(8).gameObject;
            obj_STATE_Text = obj_STATE.transform.GetChild(0).gameObject;
            Text_STATE_REQ = obj_STATE_Text.GetComponent<Text>();

            // 1 gives the no-error label and 2 to 10 the general error label, except 5, whose own
            // check runs later and overwrites it with the CRC label; 11 gives the no-connection
            // label. Any other value, such as the 0 CHECK_TABLE_REQ sets, leaves the label as it
            // was.
            if (InterFaceControl.ARRAY_REQ[i].STATE == 1) { Text_STATE_REQ.text = "Ошибок нет"; }
            if (InterFaceControl.ARRAY_REQ[i].STATE > 1 && InterFaceControl.ARRAY_REQ[i].STATE < 11) { Text_STATE_REQ.text = "Ошибка"; }
            if (InterFaceControl.ARRAY_REQ[i].STATE == 5) { Text_STATE_REQ.text = "Ошибка CRC"; }
            if (InterFaceControl.ARRAY_REQ[i].STATE == 11) { Text_STATE_REQ.text = "Нет связи"; }
        }
    }
    /// <summary>
    /// Refreshes NUMBER_REQ and each row's status and 1-based number. The click handlers turn that
    /// number back into a sibling index, so it must match the row's position.
    /// </summary>
    public void Update_N_ACTIVE_STATE()
    {
        childCount = content.transform.childCount;
        NUMBER_REQ = childCount;
        for (int i = 0; i < childCount; i++)
        {
            Update_STATE_REQ(i);
            REQ = content.transform.GetChild(i).gameObject;
            obj_N = REQ.transform.GetChild(0).gameObject;
            obj_N_Text = obj_N.transform.GetChild(0).gameObject;
            Text_NUMBER_REQ = obj_N_Text.GetComponent<Text>();
            Text_NUMBER_REQ.text = (i + 1).ToString();
        }
    }
    /// <summary>
    /// Running address counters shared by every instance, as they are static: input words
    /// (functions 1 to 4) count from 45000 and output words (5, 6, 15, 16) from 46000. GET_MEM_MAP
    /// advances them and Update_MEM resets them.
    /// </summary>
    private static Int32 DATA_INPUT = 45000;
    private static Int32 DATA_OUTPUT = 46000;
    private static Int32 COUNT_REG_INPUT = 0;
    private static Int32 COUNT_REG_OUTPUT = 0;
    /// <summary>
    /// Walks the rows top to bottom, giving each a block of addresses in row order, so the
    /// addresses depend on position: moving or deleting a row shifts those of the rows after it.
    /// For each row it writes the address into the ADR_MEM text and ARRAY_REQ[i].ADR_TCP, then
    /// builds and fills the register dropdown.
    /// </summary>
    public void Update_MEM()
    {
        childCount = content.transform.childCount;
        for (int i = 0; i < childCount; i++)
        {
            int FC_ = 0;
            int COUNT_ = 0;
            GameObject REQ_ = content.transform.GetChild(i).gameObject;
            Dropdown FC_REQ = REQ_.transform.Find("FC").gameObject.transform.GetComponent<Dropdown>();
            
            // Dropdown index 0 to 7 maps to function codes 1, 2, 3, 4, 5, 6, 15, 16, the reverse
            // of ADD_REQ_DATA. Any other index leaves FC_ at 0, for which GET_MEM_MAP returns 0.
            if (FC_REQ.value == 0) { FC_ = 1; }
            if (FC_REQ.value == 1) { FC_ = 2; }
            if (FC_REQ.value == 2) { FC_ = 3; }
            if (FC_REQ.value == 3) { FC_ = 4; }
            if (FC_REQ.value == 4) { FC_ = 5; }
            if (FC_REQ.value == 5) { FC_ = 6; }
            if (FC_REQ.value == 6) { FC_ = 15; }
            if (FC_REQ.value == 7) { FC_ = 16; }

            InputField COUNT_REG_REQ = REQ_.transform.Find("COUNT_REG").gameObject.transform.Find("INPUTFIELD_COUNT_REG").GetComponent<InputField>();
            
            // An empty or unfinished count field, such as a lone minus sign, stops the whole pass,
            // not just this row. Rows below it keep the address and register list they last had
            // until the field holds a number.
            if(!int.TryParse(COUNT_REG_REQ.text, out COUNT_))
            {
                break;
            }

            Text ADR_MEM_TEXT = REQ_.transform.Find("ADR_MEM").gameObject.transform.Find("INPUTFIELD_ADR_MEM").GetComponent<Text>();
            // Example: a first row with function 3 and 10 registers gets 45000 and moves the input
            // counter to 45010. A second row with function 1 and 20 coils needs 2 words and gets
            // 45010.
            ADR_MEM_TEXT.text = GET_MEM_MAP(FC_, COUNT_).ToString();

            ARRAY_REQ[i].ADR_TCP = ADR_MEM_TEXT.text;

            // Must run after the address is written and before FILL_DATA_REGS relabels the options
            // it makes.
            CREATE_REGS_FIELDS(i, FC_, COUNT_);
            FILL_DATA_REGS(i, FC_, COUNT_);
        }
        // Both counters go back to these bases after each pass, so the next frame hands out the
        // same addresses again.
        DATA_INPUT = 45000;
        DATA_OUTPUT = 46000;
    }
    /// <summary>
    /// Returns the first address of the block for one request and advances the matching counter
    /// past it, so successive calls in one pass get adjacent blocks that do not overlap. Register
    /// functions take COUNT_REG words; bit functions take COUNT_REG / 16 rounded up.
    /// </summary>
    public Int32 GET_MEM_MAP(Int32 FC, Int32 COUNT_REG)
    {
        if (FC == 3 || FC == 4)
        {
            DATA_INPUT += COUNT_REG;
            return DATA_INPUT- COUNT_REG;
        }
        if (FC == 6 || FC == 16)
        {
            DATA_OUTPUT += COUNT_REG;
            return DATA_OUTPUT - COUNT_REG;
        }
        // Example: 17 inputs give 17 % 16 = 1, so 17 / 16 + 1 = 2 words, and 32 give remainder 0
        // and 2 words. A negative count has a negative remainder in C#, matches neither branch and
        // falls through to return 0.
        if (FC == 1 || FC == 2)
        {
            if(COUNT_REG % 16 >= 1)
            {
                DATA_INPUT += COUNT_REG / 16 + 1;
                return DATA_INPUT - (COUNT_REG / 16 + 1);
            }
            if (COUNT_REG % 16 == 0)
            {
                DATA_INPUT += COUNT_REG / 16;
                return DATA_INPUT - (COUNT_REG / 16);
            }
        }
        if (FC == 5 || FC == 15)
        {
            if (COUNT_REG % 16 >= 1)
            {
                DATA_OUTPUT += COUNT_REG / 16 + 1;
                return DATA_OUTPUT - (COUNT_REG / 16 + 1);
            }
            if (COUNT_REG % 16 == 0)
            {
                DATA_OUTPUT += COUNT_REG / 16;
                return DATA_OUTPUT - (COUNT_REG / 16);
            }
        }
        // Reached for a function code outside the eight handled ones and for negative bit counts;
        // the counters stay as they were.
        return 0;
    }
    /// <summary>
    /// Fills row NUMBER_REQ's input fields and dropdowns from numeric settings, the reverse of what
    /// CHECK_TABLE_REQ reads. The parameter hides the field of the same name and is a 0-based row
    /// index. A function code, attempt count, timeout or action outside the listed values leaves
    /// that dropdown where it was.
    /// </summary>
    public void ADD_REQ_DATA(int NUMBER_REQ, int ADR, int FC, int ADR_F_REG, int COUNT_REG, int COUNT_ATTEMPT, int TIMEOUT, int ACTION_CONNECT)
    {
        GameObject REQ = content.transform.GetChild(NUMBER_REQ).gameObject;
        InputField textMessage = REQ.transform.Find("ADR").gameObject.transform.Find("INPUTFIELD_ADR_REQ").GetComponent<InputField>();
        textMessage.text = ADR.ToString();

        Dropdown FC_REQ = REQ.transform.Find("FC").gameObject.transform.GetComponent<Dropdown>();

        if (FC == 1) { FC_REQ.value = 0; }
        if (FC == 2) { FC_REQ.value = 1; }
        if (FC == 3) { FC_REQ.value = 2; }
        if (FC == 4) { FC_REQ.value = 3; }
        if (FC == 5) { FC_REQ.value = 4; }
        if (FC == 6) { FC_REQ.value = 5; }
        if (FC == 15) { FC_REQ.value = 6; }
        if (FC == 16) { FC_REQ.value = 7; }

        InputField textMessage_ADR_FR = REQ.transform.Find("ADR_FR").gameObject.transform.Find("INPUTFIELD_ADR_FR").GetComponent<InputField>();
        textMessage_ADR_FR.text = ADR_F_REG.ToString();

        InputField textMessage_COUNT_REG = REQ.transform.Find("COUNT_REG").gameObject.transform.Find("INPUTFIELD_COUNT_REG").GetComponent<InputField>();
        textMessage_COUNT_REG.text = COUNT_REG.ToString();

        Dropdown SET_ATTEMPT = REQ.transform.Find("COUNT_ATTEMPT").gameObject.transform.GetComponent<Dropdown>();
        
        // Attempt counts 1 to 5 map to indices 0 to 4.
        if(COUNT_ATTEMPT == 1) { SET_ATTEMPT.value = 0; }
        if (COUNT_ATTEMPT == 2) { SET_ATTEMPT.value = 1; }
        if (COUNT_ATTEMPT == 3) { SET_ATTEMPT.value = 2; }
        if (COUNT_ATTEMPT == 4) { SET_ATTEMPT.value = 3; }
        if (COUNT_ATTEMPT == 5) { SET_ATTEMPT.value = 4; }

        Dropdown SET_TIMEOUT = REQ.transform.Find("TIMEOUT").gameObject.transform.GetComponent<Dropdown>();

        // Timeouts 50, 100, 250, 500, 1000, 2000, 3000 and 5000 map to indices 0 to 7, the same
        // order CHECK_TABLE_REQ maps back.
        if (TIMEOUT == 50) { SET_TIMEOUT.value = 0; }
        if (TIMEOUT == 100) { SET_TIMEOUT.value = 1; }
        if (TIMEOUT == 250) { SET_TIMEOUT.value = 2; }
        if (TIMEOUT == 500) { SET_TIMEOUT.value = 3; }
        if (TIMEOUT == 1000) { SET_TIMEOUT.value = 4; }
        if (TIMEOUT == 2000) { SET_TIMEOUT.value = 5; }
        if (TIMEOUT == 3000) { SET_TIMEOUT.value = 6; }
        if (TIMEOUT == 5000) { SET_TIMEOUT.value = 7; }

        Dropdown CLEAR_BUFF = REQ.transform.Find("ACTION_CONNECT").gameObject.transform.GetComponent<Dropdown>();

        if (ACTION_CONNECT == 0) { CLEAR_BUFF.value = 0; }
        if (ACTION_CONNECT == 1) { CLEAR_BUFF.value = 1; }
        if (ACTION_CONNECT == 2) { CLEAR_BUFF.value = 2; }
    }
    /// <summary>
    /// Adds one row by cloning the scrollview's first child into content, up to MAX_REQ rows.
    /// </summary>
    public void ADD_REQ()
    {
        childCount = content.transform.childCount;
        if (childCount == MAX_REQ) return;
        
        Instantiate(scrollview.transform.GetChild(0).gameObject).transform.SetParent(content_transform, true);
        
        // The clone is the new last child, so its index equals the count read before it was added.
        REQ = content.transform.GetChild(childCount).gameObject;
        // Shows the clone whatever the template's own active state.
        REQ.SetActive(true);
    }
    /// <summary>
    /// The Text passed in is the row's number label, so subtracting one gives its sibling index; a
    /// label that is not an integer makes int.Parse throw.
    /// </summary>
    public void onClick_Delete_REQ(Text number_text)
    {
        int child = int.Parse(number_text.text) - 1;
        DELETE_REQ(child);
    }
    public void onClick_Up_REQ(Text number_text)
    {
        int child = int.Parse(number_text.text) - 1;
        GameObject REQ = content.transform.GetChild(child).gameObject;
        int MY_siblingIndex = REQ.transform.GetSiblingIndex();
        // The top row stays where it is.
        if (MY_siblingIndex == 0) return;
        REQ.transform.SetSiblingIndex(MY_siblingIndex - 1);
    }
    public void onClick_Down_REQ(Text number_text)
    {
        childCount = content.transform.childCount;
        int child = int.Parse(number_text.text) - 1;
        GameObject REQ = content.transform.GetChild(child).gameObject;
        int MY_siblingIndex = REQ.transform.GetSiblingIndex();
        if (MY_siblingIndex == childCount) return;
        REQ.transform.SetSiblingIndex(MY_siblingIndex + 1);
    }
    public void DELETE_REQ(int child_number)
    {
        // Unity's Destroy takes effect at the end of the frame, so the row still counts among
        // content's children until then; the next Update renumbers the rest.
        Destroy(content.transform.GetChild(child_number).gameObject);
    }
    /// <summary>
    /// Validates every row and copies it into both arrays, returning the number of invalid fields,
    /// where 0 means every row passed. Invalid fields turn red and their shared entry keeps the 0
    /// set by the clearing loop, while valid ones go back to Color_cell. Each text is stored in
    /// ARRAY_REQ before it is checked, so that copy holds invalid text too.
    /// </summary>
    public Int32 CHECK_TABLE_REQ()
    {
        STATE_CHECK_REQ = 0;
        Int32 count_ = 0;
        childCount = content.transform.childCount;
        NUMBER_REQ = childCount;

        // Clears the settings of all MAX_REQ shared entries so entries past the last row read as
        // zero; REGS is not touched here.
        for (; count_ < MAX_REQ; count_++)
        {
            InterFaceControl.ARRAY_REQ[count_].ADR = 0;
            InterFaceControl.ARRAY_REQ[count_].FC = 0;
            InterFaceControl.ARRAY_REQ[count_].ADR_FIRST_REG = 0;
            InterFaceControl.ARRAY_REQ[count_].NUMBER_REG = 0;
            InterFaceControl.ARRAY_REQ[count_].SET_ATTEMPT = 0;
            InterFaceControl.ARRAY_REQ[count_].SET_TIMEOUT = 0;
            InterFaceControl.ARRAY_REQ[count_].CLEAR_BUFF = 0;
        }

        for (int i = 0; i < childCount; i++)
        {
            GameObject REQ_ = content.transform.GetChild(i).gameObject;
            InputField textMessage_ADR = REQ_.transform.Find("ADR").gameObject.transform.Find("INPUTFIELD_ADR_REQ").GetComponent<InputField>();
            
            ARRAY_REQ[i].ADR = textMessage_ADR.text;

            try
            {
                // The address must be 1 to 254; text that is not an integer throws and is counted
                // in the catch.
                if ((int.Parse(textMessage_ADR.text) <= 0) || (int.Parse(textMessage_ADR.text) > 254))
                {
                    STATE_CHECK_REQ++;
                    textMessage_ADR.GetComponent<RawImage>().color = Color.red;
                }
                else
                {
                    textMessage_ADR.GetComponent<RawImage>().color = Color_cell;
                    // Byte.Parse gives the same value, and on a little-endian machine the first
                    // byte of its Int16 form is that value, so 17 stays 17.
                    byte[] x = BitConverter.GetBytes((Int16)Byte.Parse(textMessage_ADR.text));
                    InterFaceControl.ARRAY_REQ[i].ADR = x[0];
                }
            }
            catch
            {
                STATE_CHECK_REQ++;
                textMessage_ADR.GetComponent<RawImage>().color = Color.red;
            }

            GameObject FC_SELECTED = REQ_.transform.Find("FC").gameObject;
            Dropdown FC_REQ = FC_SELECTED.transform.GetComponent<Dropdown>();
            FC_SELECTED.GetComponent<RawImage>().color = Color_cell;
            
            if (FC_REQ.value == 0) { InterFaceControl.ARRAY_REQ[i].FC = 1; ARRAY_REQ[i].FC = "1"; }
            if (FC_REQ.value == 1) { InterFaceControl.ARRAY_REQ[i].FC = 2; ARRAY_REQ[i].FC = "2"; }
            if (FC_REQ.value == 2) { InterFaceControl.ARRAY_REQ[i].FC = 3; ARRAY_REQ[i].FC = "3"; }
            if (FC_REQ.value == 3) { InterFaceControl.ARRAY_REQ[i].FC = 4; ARRAY_REQ[i].FC = "4"; }
            if (FC_REQ.value == 4) { InterFaceControl.ARRAY_REQ[i].FC = 5; ARRAY_REQ[i].FC = "5"; }
            if (FC_REQ.value == 5) { InterFaceControl.ARRAY_REQ[i].FC = 6; ARRAY_REQ[i].FC = "6"; }
            if (FC_REQ.value == 6) { InterFaceControl.ARRAY_REQ[i].FC = 15; ARRAY_REQ[i].FC = "15"; }
            if (FC_REQ.value == 7) { InterFaceControl.ARRAY_REQ[i].FC = 16; ARRAY_REQ[i].FC = "16"; }
            
            InputField textMessage_ADR_FR = REQ_.transform.Find("ADR_FR").gameObject.transform.Find("INPUTFIELD_ADR_FR").GetComponent<InputField>();

            ARRAY_REQ[i].ADR_FIRST_REG = textMessage_ADR_FR.text;

            try
            {
                // The first register must fit in 16 bits, 0 to 65535. Example: 300 gives bytes 44
                // and 1 on a little-endian machine, and 44 + (1 << 8) = 300.
                if (((int.Parse(textMessage_ADR_FR.text) < 0)) || (int.Parse(textMessage_ADR_FR.text) > ushort.MaxValue))
                {
                    STATE_CHECK_REQ++;
                    textMessage_ADR_FR.GetComponent<RawImage>().color = Color.red;
                }
                else
                {
                    textMessage_ADR_FR.GetComponent<RawImage>().color = Color_cell;
                    byte[] x = BitConverter.GetBytes(UInt32.Parse(textMessage_ADR_FR.text));
                    InterFaceControl.ARRAY_REQ[i].ADR_FIRST_REG = x[0] + (x[1] << 8);
                }
            }
            catch
            {
                STATE_CHECK_REQ++;
                textMessage_ADR_FR.GetComponent<RawImage>().color = Color.red;
            }

            InputField COUNT_REG = REQ_.transform.Find("COUNT_REG").gameObject.transform.Find("INPUTFIELD_COUNT_REG").GetComponent<InputField>();

            // The FC stored above picks the count limit below, so the function must be read before
            // the count.
            ARRAY_REQ[i].NUMBER_REG = COUNT_REG.text;

            try
            {
                     // Functions 1, 2, 3, 4, 15 and 16 accept 1 to 125, while functions 5 and 6
                     // accept only 1 in the branch below. Example: function 6 with count 2 fails
                     // the second test, and function 3 with 126 fails the first.
                     if(((int.Parse(COUNT_REG.text) <= 0) || (int.Parse(COUNT_REG.text) > 125)) && (InterFaceControl.ARRAY_REQ[i].FC == 1 || InterFaceControl.ARRAY_REQ[i].FC == 2 || InterFaceControl.ARRAY_REQ[i].FC == 3 || InterFaceControl.ARRAY_REQ[i].FC == 4 || InterFaceControl.ARRAY_REQ[i].FC == 15 || InterFaceControl.ARRAY_REQ[i].FC == 16))
                {
                    STATE_CHECK_REQ++;
                    COUNT_REG.GetComponent<RawImage>().color = Color.red;
                }
                else if(((int.Parse(COUNT_REG.text) <= 0) || (int.Parse(COUNT_REG.text) > 1)) && (InterFaceControl.ARRAY_REQ[i].FC == 5 || InterFaceControl.ARRAY_REQ[i].FC == 6))
                {
                    STATE_CHECK_REQ++;
                    COUNT_REG.GetComponent<RawImage>().color = Color.red;
                }
                else
                {
                    COUNT_REG.GetComponent<RawImage>().color = Color_cell;
                    byte[] x = BitConverter.GetBytes(UInt32.Parse(COUNT_REG.text));
                    InterFaceControl.ARRAY_REQ[i].NUMBER_REG = x[0] + (x[1] << 8);
                }
            }
            catch
            {
                STATE_CHECK_REQ++;
                COUNT_REG.GetComponent<RawImage>().color = Color.red;
            }

            GameObject SET_ATTEMPT_OBJ = REQ_.transform.Find("COUNT_ATTEMPT").gameObject;
            Dropdown SET_ATTEMPT = SET_ATTEMPT_OBJ.transform.GetComponent<Dropdown>();
            SET_ATTEMPT_OBJ.GetComponent<RawImage>().color = Color_cell;
            // The dropdown index is 0-based and the attempt count is 1-based. ARRAY_REQ keeps the
            // count as text, as the import reads it.
            InterFaceControl.ARRAY_REQ[i].SET_ATTEMPT = SET_ATTEMPT.value+1;

            ARRAY_REQ[i].SET_ATTEMPT = (SET_ATTEMPT.value+1).ToString();

            GameObject SET_TIMEOUT_OBJ = REQ_.transform.Find("TIMEOUT").gameObject;
            Dropdown SET_TIMEOUT = SET_TIMEOUT_OBJ.transform.GetComponent<Dropdown>();
            SET_TIMEOUT_OBJ.GetComponent<RawImage>().color = Color_cell;

            // The shared entry gets the timeout as a number and ARRAY_REQ gets the same value as
            // text.
            if (SET_TIMEOUT.value == 0) { InterFaceControl.ARRAY_REQ[i].SET_TIMEOUT = 50; ARRAY_REQ[i].SET_TIMEOUT = "50"; }
            if (SET_TIMEOUT.value == 1) { InterFaceControl.ARRAY_REQ[i].SET_TIMEOUT = 100; ARRAY_REQ[i].SET_TIMEOUT = "100"; }
            if (SET_TIMEOUT.value == 2) { InterFaceControl.ARRAY_REQ[i].SET_TIMEOUT = 250; ARRAY_REQ[i].SET_TIMEOUT = "250"; }
            if (SET_TIMEOUT.value == 3) { InterFaceControl.ARRAY_REQ[i].SET_TIMEOUT = 500; ARRAY_REQ[i].SET_TIMEOUT = "500"; }
            if (SET_TIMEOUT.value == 4) { InterFaceControl.ARRAY_REQ[i].SET_TIMEOUT = 1000; ARRAY_REQ[i].SET_TIMEOUT = "1000"; }
            if (SET_TIMEOUT.value == 5) { InterFaceControl.ARRAY_REQ[i].SET_TIMEOUT = 2000; ARRAY_REQ[i].SET_TIMEOUT = "2000"; }
            if (SET_TIMEOUT.value == 6) { InterFaceControl.ARRAY_REQ[i].SET_TIMEOUT = 3000; ARRAY_REQ[i].SET_TIMEOUT = "3000"; }
            if (SET_TIMEOUT.value == 7) { InterFaceControl.ARRAY_REQ[i].SET_TIMEOUT = 5000; ARRAY_REQ[i].SET_TIMEOUT = "5000"; }
            
            GameObject CLEAR_BUFF_OBJ = REQ_.transform.Find("ACTION_CONNECT").gameObject;
            Dropdown CLEAR_BUFF = CLEAR_BUFF_OBJ.transform.GetComponent<Dropdown>();
            CLEAR_BUFF_OBJ.GetComponent<RawImage>().color = Color_cell;
            // Options 0 and 1 have a word in ARRAY_REQ; option 2 has none and leaves it empty.
            InterFaceControl.ARRAY_REQ[i].CLEAR_BUFF = (byte)CLEAR_BUFF.value;

            if (CLEAR_BUFF.value == 0) { ARRAY_REQ[i].CLEAR_BUFF = "SAVE"; }
            if (CLEAR_BUFF.value == 1) { ARRAY_REQ[i].CLEAR_BUFF = "DELETE"; }
            if (CLEAR_BUFF.value == 2) { ARRAY_REQ[i].CLEAR_BUFF = ""; }

            // STATE 0 matches no case in Update_STATE_REQ, so each row's status label keeps its
            // last text until a new state arrives.
            InterFaceControl.ARRAY_REQ[i].STATE = 0;
        }
        return STATE_CHECK_REQ;
    }
}
