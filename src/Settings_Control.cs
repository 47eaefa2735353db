/*
 * Reads the Modbus TCP and RTU settings from the UI, checks them and packs them into
 * TCP_Control.data_tx. CHECK_SETTINGS reads the IP, mask and gateway text fields and turns the
 * four RTU dropdown indexes into value strings. Each address is then written byte by byte into
 * fixed slots of data_tx, and any field that fails to parse is tinted red. The RTU values are
 * written only when all three addresses parsed. The caller gets back the number of bad address
 * fields.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class Settings_Control : MonoBehaviour
{
    /// <summary>
    /// Counts how many address fields failed in the latest CHECK_SETTINGS call; the method resets
    /// it to zero each time it runs.
    /// </summary>
    private int STATE_CHECK_SETTINGS;

    /// <summary>
    /// Parents that CHECK_SETTINGS searches for child widgets by exact name, such as "Input_IP" or
    /// "Dropdown_SPEED"; renaming a child breaks the lookup.
    /// </summary>
    public GameObject ModBus_TCP_Group;
    public GameObject ModBus_RTU_Group;

    public ScrollView_Control Table_Control;
    /// <summary>
    /// Its data_tx array is the buffer that CHECK_SETTINGS writes settings into.
    /// </summary>
    public TCP_Control TCP_Control;

    //STR dành cho Modbus TCP
    public string IP_STR;
    public string MASK_STR;
    public string GATEWAY_STR;
    public string ID_STR;

    //STR dành cho Modbus RTU
    public string SPEED_STR;
    public string PARITY_STR;
    public string STOP_BIT_STR;
    public string PERIOD_STR;

    private Color32 Color_Main;

    // Start is called before the first frame update
    void Start()
    {
        STATE_CHECK_SETTINGS = 0;
    }

    // Update is called once per frame
    void Update()
    {

    }

    /// <summary>
    /// Returns 0 when the IP, mask and gateway all parsed and the RTU values were packed into
    /// data_tx[37..44]; otherwise returns 1 to 3, the number of bad address fields, without writing
    /// the RTU bytes.
    /// </summary>
    public int CHECK_SETTINGS()
    {
        STATE_CHECK_SETTINGS = 0;

        //Khai báo biến hiển thị của Modbus TCP
        InputField text_IP = ModBus_TCP_Group.transform.Find("Input_IP").GetComponent<InputField>();
        InputField text_MASK = ModBus_TCP_Group.transform.Find("Input_MASK").GetComponent<InputField>();
        InputField text_GATEWAY = ModBus_TCP_Group.transform.Find("Input_GATEWAY").GetComponent<InputField>();
        InputField text_ID = ModBus_TCP_Group.transform.Find("Input_ID").GetComponent<InputField>();

        //Khai báo biến hiển thị của Modbus RTU
        Dropdown text_SPEED = ModBus_RTU_Group.transform.Find("Dropdown_SPEED").GetComponent<Dropdown>();
        Dropdown text_PARITY = ModBus_RTU_Group.transform.Find("Dropdown_PARITY").GetComponent<Dropdown>();
        Dropdown text_STOP_BIT = ModBus_RTU_Group.transform.Find("Dropdown_STOP_BIT").GetComponent<Dropdown>();
        Dropdown text_PERIOD = ModBus_RTU_Group.transform.Find("Dropdown_PERIOD").GetComponent<Dropdown>();

        IP_STR = text_IP.text;
        MASK_STR = text_MASK.text;
        GATEWAY_STR = text_GATEWAY.text;
        ID_STR = text_ID.text;

        // The RawImage on each dropdown is its background; every background is reset to Color_Main
        // here, since dropdowns are never marked red.
        RawImage Color_ch0 = ModBus_RTU_Group.transform.Find("Dropdown_SPEED").GetComponent<RawImage>();
        RawImage Color_ch1 = ModBus_RTU_Group.transform.Find("Dropdown_PARITY").GetComponent<RawImage>();
        RawImage Color_ch2 = ModBus_RTU_Group.transform.Find("Dropdown_STOP_BIT").GetComponent<RawImage>();
        RawImage Color_ch3 = ModBus_RTU_Group.transform.Find("Dropdown_PERIOD").GetComponent<RawImage>();

        Color_ch0.color = Color_Main;
        // Dropdown index to baud rate, e.g. index 1 gives "9600"; an index outside the listed ones
        // leaves SPEED_STR as it was from an earlier call.
        if (text_SPEED.value == 0) { SPEED_STR = "4800"; }
        if (text_SPEED.value == 1) { SPEED_STR = "9600"; }
        if (text_SPEED.value == 2) { SPEED_STR = "14400"; }
        if (text_SPEED.value == 3) { SPEED_STR = "19200"; }
        if (text_SPEED.value == 4) { SPEED_STR = "28800"; }
        if (text_SPEED.value == 5) { SPEED_STR = "38400"; }
        if (text_SPEED.value == 6) { SPEED_STR = "57600"; }

        Color_ch2.color = Color_Main;
        if (text_STOP_BIT.value == 0) { STOP_BIT_STR = "1"; }
        if (text_STOP_BIT.value == 1) { STOP_BIT_STR = "2"; }

        Color_ch1.color = Color_Main;
        if (text_PARITY.value == 0) { PARITY_STR = "1"; }
        if (text_PARITY.value == 1) { PARITY_STR = "2"; }
        if (text_PARITY.value == 2) { PARITY_STR = "3"; }

        Color_ch3.color = Color_Main;
        // Index to period string, e.g. index 3 gives "250".
        if (text_PERIOD.value == 0) { PERIOD_STR = "20"; }
        if (text_PERIOD.value == 1) { PERIOD_STR = "50"; }
        if (text_PERIOD.value == 2) { PERIOD_STR = "100"; }
        if (text_PERIOD.value == 3) { PERIOD_STR = "250"; }
        if (text_PERIOD.value == 4) { PERIOD_STR = "500"; }
        if (text_PERIOD.value == 5) { PERIOD_STR = "1000"; }
        if (text_PERIOD.value == 6) { PERIOD_STR = "1500"; }
        if (text_PERIOD.value == 7) { PERIOD_STR = "2000"; }
        if (text_PERIOD.value == 8) { PERIOD_STR = "3000"; }

        //CHECK_IP_ADDRESS
        try
        {
            string[] str;
            // Dotted form is tried first; if it throws (fewer than four parts, a non-number, or a
            // value over 255), the comma form is tried, and a second failure reaches the outer
            // catch.
            try
            {
                str = IP_STR.Split('.');
                TCP_Control.data_tx[14] = Convert.ToByte(str[0]);
                TCP_Control.data_tx[16] = Convert.ToByte(str[1]);
                TCP_Control.data_tx[18] = Convert.ToByte(str[2]);
                TCP_Control.data_tx[20] = Convert.ToByte(str[3]);
            }
            catch
            {
                str = IP_STR.Split(',');
                TCP_Control.data_tx[14] = Convert.ToByte(str[0]);
                TCP_Control.data_tx[16] = Convert.ToByte(str[1]);
                TCP_Control.data_tx[18] = Convert.ToByte(str[2]);
                TCP_Control.data_tx[20] = Convert.ToByte(str[3]);
            }

            // Clears any earlier red mark once the address parses.
            text_IP.GetComponent<RawImage>().color = Color_Main;
        }
        catch
        {
            // Marks the field red and counts it; the mask and gateway checks still run, so every
            // bad field is flagged in one pass.
            text_IP.GetComponent<RawImage>().color = Color.red;
            STATE_CHECK_SETTINGS++;
        }

        //CHECK_MASK_ADDRESS
        try
        {
            string[] str;
            try
            {
                // Mask octets go to the even slots 22 to 28, after the IP slots.
                str = MASK_STR.Split('.');
                TCP_Control.data_tx[22] = Convert.ToByte(str[0]);
                TCP_Control.data_tx[24] = Convert.ToByte(str[1]);
                TCP_Control.data_tx[26] = Convert.ToByte(str[2]);
                TCP_Control.data_tx[28] = Convert.ToByte(str[3]);
            }
            catch
            {
                str = MASK_STR.Split(',');
                TCP_Control.data_tx[22] = Convert.ToByte(str[0]);
                TCP_Control.data_tx[24] = Convert.ToByte(str[1]);
                TCP_Control.data_tx[26] = Convert.ToByte(str[2]);
                TCP_Control.data_tx[28] = Convert.ToByte(str[3]);
            }

            text_MASK.GetComponent<RawImage>().color = Color_Main;
        }
        catch
        {
            text_MASK.GetComponent<RawImage>().color = Color.red;
            STATE_CHECK_SETTINGS++;
        }

        //CHECK_GATEWAY_ADDRESS
        try
        {
            string[] str;
            try
            {
                // Gateway octets go to slots 30 to 36; slot 36 is the last address byte, just
                // before the RTU block.
                str = GATEWAY_STR.Split('.');
                TCP_Control.data_tx[30] = Convert.ToByte(str[0]);
                TCP_Control.data_tx[32] = Convert.ToByte(str[1]);
                TCP_Control.data_tx[34] = Convert.ToByte(str[2]);
                TCP_Control.data_tx[36] = Convert.ToByte(str[3]);
            }
            catch
            {
                str = GATEWAY_STR.Split(',');
                TCP_Control.data_tx[30] = Convert.ToByte(str[0]);
                TCP_Control.data_tx[32] = Convert.ToByte(str[1]);
                TCP_Control.data_tx[34] = Convert.ToByte(str[2]);
                TCP_Control.data_tx[36] = Convert.ToByte(str[3]);
            }

            text_GATEWAY.GetComponent<RawImage>().color = Color_Main;
        }
        catch
        {
            text_GATEWAY.GetComponent<RawImage>().color = Color.red;
            STATE_CHECK_SETTINGS++;
        }

        // Stops before the RTU block, so on failure data_tx[37..44] keep their earlier contents.
        if (STATE_CHECK_SETTINGS > 0)
        {
            return STATE_CHECK_SETTINGS;
        }

        byte[] data_setting;

        // Each setting becomes two bytes, high byte first: on a little-endian machine 9600
        // (0x2580) gives data_tx[37] = 0x25 and data_tx[38] = 0x80. Only the low 16 bits are kept,
        // which still fits 57600 (0xE100).
        data_setting = BitConverter.GetBytes(UInt32.Parse(SPEED_STR));
        TCP_Control.data_tx[37] = data_setting[1];
        TCP_Control.data_tx[38] = data_setting[0];

        // The stop bit, parity and period each follow the same two-byte pattern in the slot pairs
        // 39–40, 41–42 and 43–44.
        data_setting = BitConverter.GetBytes(UInt32.Parse(STOP_BIT_STR));
        TCP_Control.data_tx[39] = data_setting[1];
        TCP_Control.data_tx[40] = data_setting[0];

        data_setting = BitConverter.GetBytes(UInt32.Parse(PARITY_STR));
        TCP_Control.data_tx[41] = data_setting[1];
        TCP_Control.data_tx[42] = data_setting[0];

        data_setting = BitConverter.GetBytes(UInt32.Parse(PERIOD_STR));
        TCP_Control.data_tx[43] = data_setting[1];
        TCP_Control.data_tx[44] = data_setting[0];

        // Reached only with a count of zero.
        return STATE_CHECK_SETTINGS;
    }
}
