/*
 * Runs a Modbus TCP client on a timer: Start_TCP repeats TCP_Client_Active, which steps the STATE
 * string through NONE_CONNECT, CONNECT, SENT, WAIT RECIEVE, ACCEPTED and the error states to
 * connect, send one request and read its reply. UI_CMD_ methods only raise CMD_ flags.
 * TCP_Client_Active serves one flag at a time: it calls a builder such as RECV_INFO or SEND_REQ,
 * which fills data_tx and sets SEND_COMMAND_TCP and LEN_MESSAGE_TX, and then calls
 * Send_ModbusTCP_Client. Recieve_ModbusTCP_Client reads the reply into data_rx and decodes it into
 * InterFaceControl or the INPUT_BUFF and OUTPUT_BUFF arrays, according to SEND_COMMAND_TCP. It
 * also advances TYPE_REQ, C_INPUT and C_OUTPUT, the counters that drive multi-step transfers. A
 * later tick reports the result in STATE_UI and clears the flag, and any error closes the
 * connection so the next tick reconnects.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using System.Net.Sockets;
using UnityEngine.UI;

public class TCP_Control : MonoBehaviour
{
    /// <summary>
    /// Table_Control supplies NUMBER_REQ and CHECK_TABLE_REQ, InterFaceControl receives the decoded
    /// network settings and ARRAY_REQ fields, and SettingsControl decides through CHECK_SETTINGS
    /// whether SEND_INFO may go out.
    /// </summary>
    public ScrollView_Control Table_Control;
    public Interface_Control InterFaceControl;
    public Settings_Control SettingsControl;

    //IP
    public Text IP_input;
    /// <summary>
    /// The stream is taken from the client only after a successful connect, so it stays null or
    /// stale until then.
    /// </summary>
    public TcpClient TCP_CLIENT;
    public NetworkStream TCP_CLIENT_stream;
    /// <summary>
    /// The standard Modbus TCP port, which Open_ModbusTCP_Client connects to.
    /// </summary>
    private int port = 502;

    //GLOBAL_PARAMETERS
    public float Period_call = 0.25F;
    /// <summary>
    /// LEN_MESSAGE_TX is set by each builder and tells Send_ModbusTCP_Client how many bytes of
    /// data_tx to write; LEN_MESSAGE_RX counts the bytes read for the current reply.
    /// </summary>
    private int LEN_MESSAGE_TX;
    private int LEN_MESSAGE_RX;

    //BUFFERS
    private byte[] data_rx = new byte[512];
    /// <summary>
    /// Public and shared: every builder overwrites the header bytes, and the largest frame built
    /// here, 213 bytes, fits in the 512.
    /// </summary>
    public byte[] data_tx = new byte[512];

    //STATES
    public bool TCP_ON;
    /// <summary>
    /// Tick state machine: NONE_CONNECT reconnects, CONNECT may send, SENT starts a read, WAIT
    /// RECIEVE waits for it, ACCEPTED returns to CONNECT, and ERROR or ERROR_TIMEOUT_RX tears the
    /// connection down.
    /// </summary>
    public string STATE = "NONE_CONNECT";
    /// <summary>
    /// User-facing status text; the automatic poll in TCP_Client_Active runs only while it is
    /// empty.
    /// </summary>
    public string STATE_UI = "";
    /// <summary>
    /// Each CMD_ flag is raised by its UI_CMD_ method and lowered only when its exchange is
    /// reported or rejected.
    /// </summary>
    public bool CMD_RECV_INFO;
    public bool CMD_RECV_REQ;
    public bool CMD_RECV_STATE;
    public bool CMD_RECV_INPUT_BUF;
    public bool CMD_RECV_OUTPUT_BUF;
    public bool CMD_SEND_REQ;
    public bool CMD_SEND_INFO;
    /// <summary>
    /// SEND_COMMAND_TCP names the request in flight and selects the decoder in
    /// Recieve_ModbusTCP_Client; RECV_COMMAND_TCP is set by that decoder. Both are cleared to ""
    /// once the result is reported.
    /// </summary>
    public string SEND_COMMAND_TCP;
    public string RECV_COMMAND_TCP;
    /// <summary>
    /// Step 0 to 7 of a request-table transfer; it is advanced after each reply, and the value 8
    /// tells TCP_Client_Active that all eight blocks are done.
    /// </summary>
    public int TYPE_REQ;
    /// <summary>
    /// C_INPUT and C_OUTPUT are page numbers 0 to 7 of the buffer reads, each page being 100
    /// registers.
    /// </summary>
    public int C_INPUT;
    private int c_input_buff;
    public int C_OUTPUT;
    private int c_output_buff;

    //BUFFERS
    public int[] INPUT_BUFF = new int[1000];
    /// <summary>
    /// Eight pages of 100 fill indexes 0 to 799; the rest of each array is not written here.
    /// </summary>
    public int[] OUTPUT_BUFF = new int[1000];

    //UI
    public void Start_TCP()
    {
        // Period_call is read only here, so changing it later has no effect until Start_TCP runs
        // again; the first tick comes after 1 second.
        TCP_ON = true;
        InvokeRepeating("TCP_Client_Active", 1, Period_call);
    }

    public void Stop_TCP()
    {
        // The repeat is cancelled after closing; a read already awaiting in
        // Recieve_ModbusTCP_Client is not stopped by this.
        TCP_ON = false;
        Close_ModbusTCP_Client();
        CancelInvoke("TCP_Client_Active");
    }

    //ACTION
    private void Create_ModbusTCP_Client()
    {
        // A client left from a connect that did not connect is closed before it is replaced.
        if (TCP_CLIENT != null)
        {
            TCP_CLIENT.Close();
        }
        // A new TcpClient per attempt, because the NONE_CONNECT branch creates one before every
        // Open_ModbusTCP_Client.
        TCP_CLIENT = new TcpClient();
    }

    private void Close_ModbusTCP_Client()
    {
        // Either object may be null if no connection was ever made, so each is closed only where it
        // exists; any exception is swallowed so that STATE is always reset.
        try
        {
            TCP_CLIENT_stream?.Close();
            TCP_CLIENT?.Close();
        }
        catch
        {

        }
        STATE = "NONE_CONNECT";
    }

    private void Send_ModbusTCP_Client()
    {

        try
        {
            // Writes exactly LEN_MESSAGE_TX bytes, so a builder must have filled data_tx just
            // before; a null or closed stream throws and is turned into ERROR.
            TCP_CLIENT_stream.Write(data_tx, 0, LEN_MESSAGE_TX);
        }
        catch
        {
            STATE = "ERROR";
            return;
        }
        STATE = "SENT";
    }

    public async void Open_ModbusTCP_Client(string IP)
    {
        try
        {
            // Blocks the calling thread for at most 0.1 s, since this method never awaits; a
            // connect still pending after that counts as ERROR, and so does a bad IP string, which
            // throws.
            if (!TCP_CLIENT.BeginConnect(IP, port, null,null).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(0.1)))
            {
                STATE = "ERROR";
                return;
            }
        }
        catch
        {
            STATE = "ERROR";
            return;
        }

        // A connect that finished but failed leaves Connected false and STATE at NONE_CONNECT, so
        // the next tick creates a new client and tries again.
        if (TCP_CLIENT.Connected)
        {
            STATE = "CONNECT";
            // Both timeouts are in milliseconds and apply to the blocking Write and Read calls, so
            // each can hold the main thread up to 6 s.
            TCP_CLIENT.SendTimeout = 6000;
            TCP_CLIENT.ReceiveTimeout = 6000;
            TCP_CLIENT_stream = TCP_CLIENT.GetStream();
        }
        
    }

    //TCP_Func
    public async void Recieve_ModbusTCP_Client()
    {

        try
        {

            // STATE changes before the first await, so ticks that run while the reply is pending
            // match none of the branches and do nothing.
            STATE = "WAIT RECIEVE";
            LEN_MESSAGE_RX = 0;
            int LEN_ARRAY = 0;
            int timeout_count = 0;

            // Up to 10001 waits of at least 1 ms each, so a missing reply gives ERROR_TIMEOUT_RX
            // only after roughly 10 seconds or more.
            while (TCP_CLIENT_stream.DataAvailable == false)
            {
                await Task.Delay(1);
                if (timeout_count > 10000)
                {
                    STATE = "ERROR_TIMEOUT_RX";
                    return;
                }
                timeout_count++;
            }

            LEN_ARRAY = data_rx.Length;

            // Clearing first makes any byte past the reply read as zero in the decoders below.
            Array.Clear(data_rx,0, LEN_ARRAY);
            LEN_MESSAGE_RX = TCP_CLIENT_stream.Read(data_rx, 0, LEN_ARRAY);
            // A reply split across TCP segments is read on until the 6 + length bytes that its
            // MBAP header names are in; a closed connection ends it as an error.
            while (LEN_MESSAGE_RX < 6 + ((data_rx[4] << 8) | data_rx[5]))
            {
                // A reply to a 100-register read has 203 in bytes 4 and 5, so reading goes on
                // until 209 bytes are in.
                int LEN_PART = TCP_CLIENT_stream.Read(data_rx, LEN_MESSAGE_RX, LEN_ARRAY - LEN_MESSAGE_RX);
                if (LEN_PART == 0)
                {
                    STATE = "ERROR";
                    return;
                }
                LEN_MESSAGE_RX += LEN_PART;
            }

            //TEST_OBRABOTKI_INFO
            if (SEND_COMMAND_TCP == "SEND_INFO")
            {
                // A write reply carries nothing to decode; only its arrival is recorded.
                RECV_COMMAND_TCP = "INFO_SENDED";
            }

            if (SEND_COMMAND_TCP == "SEND_REQ")
            {
                // Moves the request-table write to the next of its eight blocks, so a reply that
                // fails to arrive leaves TYPE_REQ as it was and the same block is sent again.
                TYPE_REQ++;
                RECV_COMMAND_TCP = "REQ_SENDED";
            }

            // In a function 3 reply, register r has its high byte at 9+2r and its low byte at
            // 10+2r. IP, mask and gateway each take only the low bytes of four registers: 0 to 3,
            // 4 to 7 and 8 to 11.
            if (SEND_COMMAND_TCP == "RECV_INFO")
            {
                //OBRABOTKA_DATA_INFO
                InterFaceControl.IP = data_rx[10].ToString() + "." + data_rx[12].ToString() + "." + data_rx[14].ToString() + "." + data_rx[16].ToString();
                InterFaceControl.MASK = data_rx[18].ToString() + "." + data_rx[20].ToString() + "." + data_rx[22].ToString() + "." + data_rx[24].ToString();
                InterFaceControl.GATEWAY = data_rx[26].ToString() + "." + data_rx[28].ToString() + "." + data_rx[30].ToString() + "." + data_rx[32].ToString();
                // Registers 12 to 15 hold speed, stop bits, parity and period, in the order
                // Settings_Control writes them. For example, bytes 25 80 give 9600.
                InterFaceControl.SPEED = ((data_rx[33] << 8) + (data_rx[34])).ToString();
                InterFaceControl.STOP_BIT = ((data_rx[35] << 8) + (data_rx[36])).ToString();
                InterFaceControl.PARITY = ((data_rx[37] << 8) + (data_rx[38])).ToString();
                InterFaceControl.PERIOD_SP = ((data_rx[39] << 8) + (data_rx[40])).ToString();

                RECV_COMMAND_TCP = "INFO_RECIEVED";
            }

            //TEST_OBRABOTKI_REQ
            if (SEND_COMMAND_TCP == "RECV_REQ")
            {

                // TYPE_REQ picks which field of all 100 ARRAY_REQ entries this block fills. Blocks
                // 0 and 1 take only the low byte, while blocks 2 to 6 take the full 16-bit value;
                // for example, bytes 0x01 0x2C give 300.
                if (TYPE_REQ == 0)
                {
                    for (int i = 0; i < 100; i++)
                    {
                        InterFaceControl.ARRAY_REQ[i].ADR = data_rx[(i * 2) + 10];
                    }
                }

                if (TYPE_REQ == 1)
                {
                    for (int i = 0; i < 100; i++)
                    {
                        InterFaceControl.ARRAY_REQ[i].FC = data_rx[(i * 2) + 10];
                    }
                }

                if (TYPE_REQ == 2)
                {
                    for (int i = 0; i < 100; i++)
                    {
                        InterFaceControl.ARRAY_REQ[i].ADR_FIRST_REG = ((data_rx[(i * 2) + 9]) << 8) | data_rx[(i * 2) + 10];
                    }
                }

                if (TYPE_REQ == 3)
                {
                    for (int i = 0; i < 100; i++)
                    {
                        InterFaceControl.ARRAY_REQ[i].NUMBER_REG = ((data_rx[(i * 2) + 9]) << 8) | (data_rx[(i * 2) + 10]);
                    }
                }

                if (TYPE_REQ == 4)
                {
                    for (int i = 0; i < 100; i++)
                    {
                        InterFaceControl.ARRAY_REQ[i].SET_ATTEMPT = ((data_rx[(i * 2) + 9]) << 8) | (data_rx[(i * 2) + 10]);
                    }
                }

                if (TYPE_REQ == 5)
                {
                    for (int i = 0; i < 100; i++)
                    {
                        InterFaceControl.ARRAY_REQ[i].SET_TIMEOUT = ((data_rx[(i * 2) + 9]) << 8) | (data_rx[(i * 2) + 10]);
                    }
                }

                if (TYPE_REQ == 6)
                {
                    for (int i = 0; i < 100; i++)
                    {
                        InterFaceControl.ARRAY_REQ[i].CLEAR_BUFF = ((data_rx[(i * 2) + 9]) << 8) | (data_rx[(i * 2) + 10]);
                    }
                }

                if (TYPE_REQ == 7)
                {
                    for (int i = 0; i < 100; i++)
                    {
                        InterFaceControl.ARRAY_REQ[i].STATE = ((data_rx[(i * 2) + 9]) << 8) | (data_rx[(i * 2) + 10]);                       
                    }
                }


                // After block 7 the increment below makes TYPE_REQ 8, which TCP_Client_Active
                // takes as the end of the read.
                if (TYPE_REQ == 7)
                {
                    RECV_COMMAND_TCP = "REQ_RECIEVED";
                }
                TYPE_REQ++;
            }


            if (SEND_COMMAND_TCP == "RECV_STATE")
            {

                for (int i = 0; i < 100; i++)
                {
                    // Only the low byte of each state register is kept.
                    InterFaceControl.ARRAY_REQ[i].STATE = data_rx[(i * 2) + 10];
                }

                RECV_COMMAND_TCP = "STATE_RECIEVED";
            }


            if (SEND_COMMAND_TCP == "RECV_INPUT_BUF")
            {
                // Register r of page C_INPUT lands at INPUT_BUFF[C_INPUT*100 + r]; for example,
                // page 3, register 5 goes to index 305.
                c_input_buff = 0;
                while (c_input_buff < 100)
                {
                    INPUT_BUFF[c_input_buff + C_INPUT * 100] = (data_rx[(c_input_buff * 2) + 9] << 8) | data_rx[(c_input_buff * 2) + 10];
                    c_input_buff++;
                }

                if (C_INPUT > 7)
                {
                    RECV_COMMAND_TCP = "INPUT_BUF_RECIEVED";
                    c_input_buff = 0;
                }

                // The page counter moves on after every reply, and TCP_Client_Active requests
                // pages while it is 7 or less.
                C_INPUT++;
            }

            if (SEND_COMMAND_TCP == "RECV_OUTPUT_BUF")
            {
                c_output_buff = 0;
                while (c_output_buff < 100)
                {
                    // Page C_OUTPUT fills OUTPUT_BUFF from index C_OUTPUT*100, as the input branch does.
                    OUTPUT_BUFF[c_output_buff + C_OUTPUT * 100] = (data_rx[(c_output_buff * 2) + 9] << 8) | data_rx[(c_output_buff * 2) + 10];
                    c_output_buff++;
                }

                if (C_OUTPUT > 7)
                {
                    RECV_COMMAND_TCP = "OUTPUT_BUF_RECIEVED";
                    c_output_buff = 0;
                }

                C_OUTPUT++;
            }


            // Set whether or not a decoder matched, so any complete reply returns the machine to
            // CONNECT.
            STATE = "ACCEPTED";
        }
        catch
        {
            // Any exception in the read or the decoders, including a read timeout or a null
            // stream, ends as ERROR, and the next tick reconnects.
            STATE = "ERROR";
        }
    }

    /// <summary>
    /// One tick of the client. It handles whatever STATE holds, serves at most one request in the
    /// CONNECT branch, and then converts ACCEPTED and error states for the next tick. The if blocks
    /// run in sequence, so a state set by an earlier block can be acted on later in the same tick.
    /// </summary>
    public async void TCP_Client_Active()
    {

        if (STATE == "NONE_CONNECT")
        {
            Create_ModbusTCP_Client();
            // Open_ModbusTCP_Client never awaits and so finishes here; on success STATE is already
            // CONNECT when the check below runs, and the first request can go out in this same
            // tick.
            Open_ModbusTCP_Client(IP_input.text);
        }


        if (STATE == "SENT")
        {
            // This returns at the first await with STATE at WAIT RECIEVE. If the reply is already
            // there, it runs to the end now, and ACCEPTED becomes CONNECT further down in this
            // tick.
            Recieve_ModbusTCP_Client();
        }


        // The flags are checked in fixed order: info, state, request table, input buffer, output
        // buffer, info write, table write. A branch that sends returns at once, so an earlier flag
        // is served first.
        if (STATE == "CONNECT")
        {
            //PERIOD_EXCHANGE
            if (CMD_RECV_INFO == true)
            {
                // This two-phase pattern is used for info, state and the info write. The first
                // tick builds and sends, and a later tick in CONNECT finds SEND_COMMAND_TCP
                // already set and reports. If the read failed, RECV_COMMAND_TCP was never set, so
                // after reconnecting the report is INFO_NOT_RECIEVED.
                if (SEND_COMMAND_TCP != "RECV_INFO")
                {
                    STATE_UI = "RECV_INFO";
                    RECV_INFO();
                    Send_ModbusTCP_Client();
                    return;
                }
                else
                {
                    if (RECV_COMMAND_TCP == "INFO_RECIEVED")
                    {
                        STATE_UI = "INFO_RECIEVED";
                    }
                    else
                    {
                        STATE_UI = "INFO_NOT_RECIEVED";
                    }

                    //RESET
                    CMD_RECV_INFO = false;
                    RECV_COMMAND_TCP = "";
                    SEND_COMMAND_TCP = "";
                }
            }

            if (CMD_RECV_STATE == true)
            {
                if (SEND_COMMAND_TCP != "RECV_STATE")
                {
                    STATE_UI = "RECV_STATE";
                    RECV_STATE();
                    Send_ModbusTCP_Client();
                    return;
                }
                else
                {
                    if (RECV_COMMAND_TCP == "STATE_RECIEVED")
                    {
                        STATE_UI = "STATE_RECIEVED";
                    }
                    else
                    {
                        STATE_UI = "STATE_NOT_RECIEVED";
                    }

                    //RESET
                    CMD_RECV_STATE = false;
                    RECV_COMMAND_TCP = "";
                    SEND_COMMAND_TCP = "";
                }
            }
                        
            // This branch reads the table in eight sends, blocks 0 to 7, one per CONNECT tick, and
            // each reply advances TYPE_REQ. When TYPE_REQ reaches 8, this else branch reports the
            // result and resets. A failed read leaves TYPE_REQ unchanged, so the same block is
            // requested again after reconnecting.
            if (CMD_RECV_REQ == true)
            {
                STATE_UI = "RECV_REQ";
                if (TYPE_REQ <= 7)
                {
                    RECV_REQ(TYPE_REQ);
                    Send_ModbusTCP_Client();
                    return;
                }
                else
                {
                    if (RECV_COMMAND_TCP == "REQ_RECIEVED")
                    {
                        STATE_UI = "REQ_RECIEVED";
                    }
                    else
                    {
                        STATE_UI = "REQ_NOT_RECIEVED";
                    }

                    //RESET
                    TYPE_REQ = 0;
                    CMD_RECV_REQ = false;
                    RECV_COMMAND_TCP = "";
                    SEND_COMMAND_TCP = "";
                }

                if (TYPE_REQ > 7)
                {
                    TYPE_REQ = 0;
                }
            }

            if (CMD_RECV_INPUT_BUF == true)
            {
                // Pages 0 to 7 are requested one per tick. When C_INPUT reaches 8, the else branch
                // resets the counters and the parser below runs in the same tick.
                if (C_INPUT <= 7)
                {
                    RECV_INPUT_BUF(C_INPUT);
                    Send_ModbusTCP_Client();
                    return;
                }
                else
                {
                    //RESET
                    C_INPUT = 0;
                    c_input_buff = 0;
                    CMD_RECV_INPUT_BUF = false;
                    RECV_COMMAND_TCP = "";
                    SEND_COMMAND_TCP = "";
                }

                if(C_INPUT > 8)
                {
                    C_INPUT = 0;
                }

                //PARSER
                int count_full_arr = 0;

                for (int i = 0; i < Table_Control.NUMBER_REQ; i++)
                {
                    if(InterFaceControl.ARRAY_REQ[i].FC == 1 || InterFaceControl.ARRAY_REQ[i].FC == 2)
                    {
                        int N;
                        // Coil and discrete-input counts are packed 16 to a word, rounded up:
                        // NUMBER_REG 20 gives N = 2, 32 gives 2, and 33 gives 3.
                        if (InterFaceControl.ARRAY_REQ[i].NUMBER_REG % 16 == 0)
                        {
                            N = InterFaceControl.ARRAY_REQ[i].NUMBER_REG / 16;
                        }
                        else
                        {
                            N = (InterFaceControl.ARRAY_REQ[i].NUMBER_REG / 16) + 1;
                        }

                        for (int y = 0; y < N; y++)
                        {
                            InterFaceControl.ARRAY_REQ[i].REGS[y] = INPUT_BUFF[count_full_arr];
                            count_full_arr++;
                        }
                    }

                    if(InterFaceControl.ARRAY_REQ[i].FC == 3 || InterFaceControl.ARRAY_REQ[i].FC == 4)
                    {
                        // Register reads take one word per register. A copy that throws, for
                        // example when REGS is too short, is skipped without advancing
                        // count_full_arr.
                        for(int y = 0; y < InterFaceControl.ARRAY_REQ[i].NUMBER_REG;y++)
                        {
                            try
                            {
                                InterFaceControl.ARRAY_REQ[i].REGS[y] = INPUT_BUFF[count_full_arr];
                                count_full_arr++;
                            }
                            catch
                            {

                            }
                           
                        }
                    }
                }

                CMD_RECV_INPUT_BUF = false;
            }

            if (CMD_RECV_OUTPUT_BUF == true)
            {
                // This follows the same pages-then-parse pattern as the input buffer, reading
                // OUTPUT_BUFF from the pages at 46000 and up.
                if (C_OUTPUT <= 7)
                {
                    RECV_OUTPUT_BUF(C_OUTPUT);
                    Send_ModbusTCP_Client();
                    return;
                }
                else
                {
                    //RESET
                    C_OUTPUT = 0;
                    c_output_buff = 0;
                    CMD_RECV_OUTPUT_BUF = false;
                    RECV_COMMAND_TCP = "";
                    SEND_COMMAND_TCP = "";
                }

                if (C_OUTPUT > 8)
                {
                    C_OUTPUT = 0;
                }

                //PARSER
                int count_full_arr = 0;

                for (int i = 0; i < Table_Control.NUMBER_REQ; i++)
                {
                    // Function codes 5 and 15 are unpacked as bit words and 6 and 16 as one word
                    // per register, in table order as in the input parser.
                    if (InterFaceControl.ARRAY_REQ[i].FC == 5 || InterFaceControl.ARRAY_REQ[i].FC == 15)
                    {
                        int N;
                        if (InterFaceControl.ARRAY_REQ[i].NUMBER_REG % 16 == 0)
                        {
                            N = InterFaceControl.ARRAY_REQ[i].NUMBER_REG / 16;
                        }
                        else
                        {
                            N = (InterFaceControl.ARRAY_REQ[i].NUMBER_REG / 16) + 1;
                        }

                        for (int y = 0; y < N; y++)
                        {
                            InterFaceControl.ARRAY_REQ[i].REGS[y] = OUTPUT_BUFF[count_full_arr];
                            count_full_arr++;
                        }
                    }

                    if (InterFaceControl.ARRAY_REQ[i].FC == 6 || InterFaceControl.ARRAY_REQ[i].FC == 16)
                    {
                        for (int y = 0; y < InterFaceControl.ARRAY_REQ[i].NUMBER_REG; y++)
                        {
                            InterFaceControl.ARRAY_REQ[i].REGS[y] = OUTPUT_BUFF[count_full_arr];
                            count_full_arr++;
                        }
                    }
                }

                CMD_RECV_OUTPUT_BUF = false;
            }

            // SEND_INFO clears CMD_SEND_INFO itself when the settings check fails, so this branch
            // does not run again for that request.
            if (CMD_SEND_INFO == true)
            {
                if (SEND_COMMAND_TCP != "SEND_INFO")
                {
                    STATE_UI = "SEND_INFO";
                    SEND_INFO();
                    // SEND_INFO clears SEND_COMMAND_TCP when the settings check fails, so nothing
                    // is sent in that case.
                    if (SEND_COMMAND_TCP == "SEND_INFO")
                    {
                        Send_ModbusTCP_Client();
                    }
                    return;
                }
                else
                {
                    if (RECV_COMMAND_TCP != "INFO_SENDED")
                    {
                        STATE_UI = "INFO_NOT_SENDED";
                    }
                    else
                    {
                        STATE_UI = "INFO_SENDED";
                    }

                    //RESET
                    CMD_SEND_INFO = false;
                    RECV_COMMAND_TCP = "";
                    SEND_COMMAND_TCP = "";
                }
            }

            if (CMD_SEND_REQ == true)
            {
                STATE_UI = "SEND_REQ";
                // SEND_REQ may reject the table and clear CMD_SEND_REQ and SEND_COMMAND_TCP, in
                // which case nothing is sent and STATE_UI shows ERROR_IN_TABLE.
                if (TYPE_REQ <= 7)
                {
                    SEND_REQ(TYPE_REQ);
                    if (SEND_COMMAND_TCP == "SEND_REQ")
                    {
                        Send_ModbusTCP_Client();
                    }
                    return;
                }
                else
                {
                    if (RECV_COMMAND_TCP == "REQ_SENDED")
                    {
                        STATE_UI = "REQ_SENDED";
                    }
                    else
                    {
                        STATE_UI = "REQ_NOT_SENDED";
                    }

                    //RESET
                    TYPE_REQ = 0;
                    CMD_SEND_REQ = false;
                    RECV_COMMAND_TCP = "";
                    SEND_COMMAND_TCP = "";
                }

                if (TYPE_REQ > 7)
                {
                    TYPE_REQ = 0;
                }

            }

            

            //OPROS_STATE_UO_INPUT_OUTPUT_REGS
            if (SEND_COMMAND_TCP == "" && Table_Control.NUMBER_REQ > 0 && STATE_UI == "")
            {
                UI_CMD_RECV_STATE();
            }

            if (SEND_COMMAND_TCP == "" && Table_Control.NUMBER_REQ > 0 && STATE_UI == "")
            {
                UI_CMD_RECV_INPUT_BUF();
            }

            if (SEND_COMMAND_TCP == "" && Table_Control.NUMBER_REQ > 0 && STATE_UI == "")
            {
                UI_CMD_RECV_OUTPUT_BUF();
            }


        }

        // The reply is acknowledged here, at the end of the tick, so it is reported by the CONNECT
        // branch on the next tick.
        if (STATE == "ACCEPTED")
        {
            STATE = "CONNECT";
        }

        // A reply that never came is handled as an error, so the next ticks connect again.
        if (STATE == "ERROR" || STATE == "ERROR_TIMEOUT_RX")
        {
            // Clearing data_rx keeps a broken reply from being decoded later.
            Array.Clear(data_rx, 0, data_rx.Length);
            STATE = "NONE_CONNECT";
            if (TCP_CLIENT != null)
            {
                TCP_CLIENT.Close();
            }
            Close_ModbusTCP_Client();
        }


    }

    //READ
    public void RECV_INFO()
    {

        // Builds a 12-byte function 3 (read holding registers) frame. Bytes 0 to 5 hold a zero
        // transaction id, a zero protocol id and length 6, then come unit 0xFF, the start address
        // in bytes 8 and 9, and a count of 16 registers.
        SEND_COMMAND_TCP = "RECV_INFO";

        data_tx[0] = 0;
        data_tx[1] = 0;
        data_tx[2] = 0;
        data_tx[3] = 0;
        data_tx[4] = 0;
        data_tx[5] = 6;
        data_tx[6] = 0xFF;
        data_tx[7] = 0x03;
        data_tx[8] = 0xB7;
        data_tx[9] = 0x98;
        data_tx[10] = 0;
        data_tx[11] = 16;

        LEN_MESSAGE_TX = 12;

    }

    public void RECV_STATE()
    {

        // This reads 100 registers from the same start address that RECV_REQ uses for block 7.
        SEND_COMMAND_TCP = "RECV_STATE";

        data_tx[0] = 0;
        data_tx[1] = 0;
        data_tx[2] = 0;
        data_tx[3] = 0;
        data_tx[4] = 0;
        data_tx[5] = 6;
        data_tx[6] = 0xFF;
        data_tx[7] = 0x03;
        data_tx[8] = 0xAB;
        data_tx[9] = 0x18;
        data_tx[10] = 0;
        data_tx[11] = 100;

        LEN_MESSAGE_TX = 12;

    }

    public void RECV_REQ(int type)
    {

        // A type outside 0 to 7 leaves both address bytes at 0.
        byte ADR_SETTINGS_MSB = 0;
        byte ADR_SETTINGS_LSB = 0;

        if (type == 0)
        {
            ADR_SETTINGS_MSB = 0xA7;
            ADR_SETTINGS_LSB = 0xF8;
        }

        if (type == 1)
        {
            ADR_SETTINGS_MSB = 0xA8;
            ADR_SETTINGS_LSB = 0x5C;
        }

        if (type == 2)
        {
            ADR_SETTINGS_MSB = 0xA8;
            ADR_SETTINGS_LSB = 0xC0;
        }

        if (type == 3)
        {
            ADR_SETTINGS_MSB = 0xA9;
            ADR_SETTINGS_LSB = 0x24;
        }

        if (type == 4)
        {
            ADR_SETTINGS_MSB = 0xA9;
            ADR_SETTINGS_LSB = 0x88;
        }

        if (type == 5)
        {
            ADR_SETTINGS_MSB = 0xA9;
            ADR_SETTINGS_LSB = 0xEC;
        }

        if (type == 6)
        {
            ADR_SETTINGS_MSB = 0xAA;
            ADR_SETTINGS_LSB = 0x50;
        }

        if (type == 7)
        {
            ADR_SETTINGS_MSB = 0xAB;
            ADR_SETTINGS_LSB = 0x18;
        }




        // The frame layout is the same as in RECV_INFO, but with a count of 100 registers, so the
        // reply fills data_rx up to byte 208.
        SEND_COMMAND_TCP = "RECV_REQ";

        data_tx[0] = 0;
        data_tx[1] = 0;
        data_tx[2] = 0;
        data_tx[3] = 0;
        data_tx[4] = 0;
        data_tx[5] = 6;
        data_tx[6] = 0xFF;
        data_tx[7] = 0x03;
        data_tx[8] = ADR_SETTINGS_MSB;
        data_tx[9] = ADR_SETTINGS_LSB;
        data_tx[10] = 0;
        data_tx[11] = 100;

        LEN_MESSAGE_TX = 12;

    }

    public void RECV_INPUT_BUF(int shift)
    {
        byte ADR_SETTINGS_MSB = 0;
        byte ADR_SETTINGS_LSB = 0;
        // The address is split big-endian: shift 2 gives 45200, which is sent as 0xB0 0x90.
        int ADR = 45000 + (shift * 100);

        ADR_SETTINGS_MSB = (byte)(ADR >> 8);
        ADR_SETTINGS_LSB = (byte)(ADR);

        SEND_COMMAND_TCP = "RECV_INPUT_BUF";

        data_tx[0] = 0;
        data_tx[1] = 0;
        data_tx[2] = 0;
        data_tx[3] = 0;
        data_tx[4] = 0;
        data_tx[5] = 6;
        data_tx[6] = 0xFF;
        data_tx[7] = 0x03;
        data_tx[8] = ADR_SETTINGS_MSB;
        data_tx[9] = ADR_SETTINGS_LSB;
        data_tx[10] = 0;
        data_tx[11] = 100;

        LEN_MESSAGE_TX = 12;

    }

    public void RECV_OUTPUT_BUF(int shift)
    {
        byte ADR_SETTINGS_MSB = 0;
        byte ADR_SETTINGS_LSB = 0;
        // Shift 7 gives 46700, which is sent as 0xB6 0x6C; pages 0 to 7 cover 46000 to 46799.
        int ADR = 46000 + (shift * 100);

        ADR_SETTINGS_MSB = (byte)(ADR >> 8);
        ADR_SETTINGS_LSB = (byte)(ADR);

        SEND_COMMAND_TCP = "RECV_OUTPUT_BUF";

        data_tx[0] = 0;
        data_tx[1] = 0;
        data_tx[2] = 0;
        data_tx[3] = 0;
        data_tx[4] = 0;
        data_tx[5] = 6;
        data_tx[6] = 0xFF;
        data_tx[7] = 0x03;
        data_tx[8] = ADR_SETTINGS_MSB;
        data_tx[9] = ADR_SETTINGS_LSB;
        data_tx[10] = 0;
        data_tx[11] = 100;

        LEN_MESSAGE_TX = 12;

    }

    //WRITE
    public void SEND_INFO()
    {

        // Builds a function 16 (write multiple registers) frame for 16 registers. The length of 39
        // counts unit, function, address, quantity, the byte count of 32, and 32 data bytes, so
        // the frame is 45 bytes. Bytes 13 to 44 are not set here and go out as data_tx holds them.
        SEND_COMMAND_TCP = "SEND_INFO";

        data_tx[0] = 0;
        data_tx[1] = 0;
        data_tx[2] = 0;
        data_tx[3] = 0;
        data_tx[4] = 0;
        data_tx[5] = 39;
        data_tx[6] = 0xFF;
        data_tx[7] = 0x10;
        data_tx[8] = 0xB7;
        data_tx[9] = 0x98;
        data_tx[10] = 0;
        data_tx[11] = 16;
        data_tx[12] = 32;


        //CHECK_SETTINGS
        if (SettingsControl.CHECK_SETTINGS() > 0)
        {
            // On a failed check the command is dropped and STATE_UI reports it; LEN_MESSAGE_TX is
            // left untouched.
            SEND_COMMAND_TCP = "";
            CMD_SEND_INFO = false;
            STATE_UI = "INFO_NOT_SENDED";
            return;
        }

        LEN_MESSAGE_TX = 45;

    }



    /// <summary>
    /// Writes one of eight 100-register blocks of the request table. The address comes from type
    /// and the data from TYPE_REQ; the caller passes TYPE_REQ, so both agree. Types 0 to 6 use the
    /// same addresses as RECV_REQ, but type 7 does not.
    /// </summary>
    public void SEND_REQ(int type)
    {

        //CHECK_TABLE
        if (Table_Control.CHECK_TABLE_REQ() > 0)
        {
            RECV_COMMAND_TCP = "";
            SEND_COMMAND_TCP = "";
            CMD_SEND_REQ = false;
            STATE_UI = "ERROR_IN_TABLE";
            return;
        }


        byte ADR_SETTINGS_MSB;
        byte ADR_SETTINGS_LSB;

        ADR_SETTINGS_MSB = 0;
        ADR_SETTINGS_LSB = 0;

        if (type == 0)
        {
            ADR_SETTINGS_MSB = 0xA7;
            ADR_SETTINGS_LSB = 0xF8;
        }

        if (type == 1)
        {
            ADR_SETTINGS_MSB = 0xA8;
            ADR_SETTINGS_LSB = 0x5C;
        }

        if (type == 2)
        {
            ADR_SETTINGS_MSB = 0xA8;
            ADR_SETTINGS_LSB = 0xC0;
        }

        if (type == 3)
        {
            ADR_SETTINGS_MSB = 0xA9;
            ADR_SETTINGS_LSB = 0x24;
        }

        if (type == 4)
        {
            ADR_SETTINGS_MSB = 0xA9;
            ADR_SETTINGS_LSB = 0x88;
        }

        if (type == 5)
        {
            ADR_SETTINGS_MSB = 0xA9;
            ADR_SETTINGS_LSB = 0xEC;
        }

        if (type == 6)
        {
            ADR_SETTINGS_MSB = 0xAA;
            ADR_SETTINGS_LSB = 0x50;
        }

        if (type == 7)
        {
            ADR_SETTINGS_MSB = 0xAA;
            ADR_SETTINGS_LSB = 0xB4;
        }

        //WRITE
        SEND_COMMAND_TCP = "SEND_REQ";

        data_tx[0] = 0;
        data_tx[1] = 0;
        data_tx[2] = 0;
        data_tx[3] = 0;
        data_tx[4] = 0;
        // 207 is 7 header bytes plus 200 data bytes, giving a 213-byte frame, with register i at
        // bytes 13+2i (high) and 14+2i (low).
        data_tx[5] = 207;
        data_tx[6] = 0xFF;
        data_tx[7] = 0x10;
        data_tx[8] = ADR_SETTINGS_MSB;
        data_tx[9] = ADR_SETTINGS_LSB;
        data_tx[10] = 0;
        data_tx[11] = 100;
        data_tx[12] = 200;

        for (int i = 0; i < 100; i++)
        {
            if (TYPE_REQ == 0)
            {
                try
                {
                    // ADR and FC are written only into the low byte of each register; an exception
                    // while reading an entry writes 0xFF instead.
                    data_tx[14 + (i * 2)] = (byte)(InterFaceControl.ARRAY_REQ[i].ADR);
                }
                catch
                {
                    data_tx[14 + (i * 2)] = 0xFF;
                }
            }

            if (TYPE_REQ == 1)
            {
                try
                {
                    data_tx[14 + (i * 2)] = (byte)InterFaceControl.ARRAY_REQ[i].FC;
                }
                catch
                {
                    data_tx[14 + (i * 2)] = 0xFF;
                }
            }

            if (TYPE_REQ == 2)
            {
                try
                {
                    // 16-bit fields are written high byte first. For example, 300 becomes 0x01
                    // 0x2C.
                    data_tx[13 + (i * 2)] = (byte)(InterFaceControl.ARRAY_REQ[i].ADR_FIRST_REG >> 8);
                    data_tx[13 + (i * 2) + 1] = (byte)InterFaceControl.ARRAY_REQ[i].ADR_FIRST_REG;
                }
                catch
                {
                    data_tx[13 + (i * 2)] = 0xFF;
                    data_tx[13 + (i * 2) + 1] = 0xFF;
                }
            }

            if (TYPE_REQ == 3)
            {
                try
                {
                    data_tx[13 + (i * 2)] = (byte)(InterFaceControl.ARRAY_REQ[i].NUMBER_REG >> 8);
                    data_tx[13 + (i * 2) + 1] = (byte)InterFaceControl.ARRAY_REQ[i].NUMBER_REG;
                }
                catch
                {
                    data_tx[13 + (i * 2)] = 0xFF;
                    data_tx[13 + (i * 2) + 1] = 0xFF;
                }
            }
        
            if (TYPE_REQ == 4)
            {
                try
                {
                    data_tx[13 + (i * 2)] = (byte)(InterFaceControl.ARRAY_REQ[i].SET_ATTEMPT >> 8);
                    data_tx[13 + (i * 2) + 1] = (byte)InterFaceControl.ARRAY_REQ[i].SET_ATTEMPT;
                }
                catch
                {
                    data_tx[13 + (i * 2)] = 0xFF;
                    data_tx[13 + (i * 2) + 1] = 0xFF;
                }
            }

            if (TYPE_REQ == 5)
            {
                try
                {
                    data_tx[13 + (i * 2)] = (byte)(InterFaceControl.ARRAY_REQ[i].SET_TIMEOUT >> 8);
                    data_tx[13 + (i * 2) + 1] = (byte)InterFaceControl.ARRAY_REQ[i].SET_TIMEOUT;
                }
                catch
                {
                    data_tx[13 + (i * 2)] = 0xFF;
                    data_tx[13 + (i * 2) + 1] = 0xFF;
                }
            }

            if (TYPE_REQ == 6)
            {
                try
                {
                    data_tx[13 + (i * 2)] = (byte)(InterFaceControl.ARRAY_REQ[i].CLEAR_BUFF >> 8);
                    data_tx[13 + (i * 2) + 1] = (byte)InterFaceControl.ARRAY_REQ[i].CLEAR_BUFF;
                }
                catch
                {
                    data_tx[13 + (i * 2)] = 0xFF;
                    data_tx[13 + (i * 2) + 1] = 0xFF;
                }
            }
            
            if (TYPE_REQ == 7)
            {
                try
                {
                    // Block 7 sends a computed flag, 1 when ADR is from 1 to 254 and 0 otherwise,
                    // rather than a stored field.
                    data_tx[13 + (i * 2)] = 0;
                    if (InterFaceControl.ARRAY_REQ[i].ADR > 0 && InterFaceControl.ARRAY_REQ[i].ADR < 255)
                    {
                        data_tx[13 + (i * 2) + 1] = 1;
                    }
                    else
                    {
                        data_tx[13 + (i * 2) + 1] = 0;
                    }
                }
                catch
                {
                    data_tx[13 + (i * 2)] = 0xFF;
                    data_tx[13 + (i * 2) + 1] = 0xFF;
                }
            }
        }

        LEN_MESSAGE_TX = 213;
    }

    /// <summary>
    /// These setters only raise flags for TCP_Client_Active to serve on later ticks.
    /// UI_CMD_RECV_STATE, UI_CMD_RECV_INPUT_BUF and UI_CMD_RECV_OUTPUT_BUF are also called by its
    /// automatic poll.
    /// </summary>
    public void UI_CMD_SEND_REQ()
    {
        CMD_SEND_REQ = true;
    }

    public void UI_CMD_RECV_INPUT_BUF()
    {
        CMD_RECV_INPUT_BUF = true;
    }

    public void UI_CMD_RECV_OUTPUT_BUF()
    {
        CMD_RECV_OUTPUT_BUF = true;
    }

    public void UI_CMD_RECV_INFO()
    {
        CMD_RECV_INFO = true;
    }

    public void UI_CMD_RECV_REQ()
    {
        CMD_RECV_REQ = true;
    }

    public void UI_CMD_RECV_STATE()
    {
        CMD_RECV_STATE = true;
    }

    public void UI_CMD_SEND_INFO()
    {
        CMD_SEND_INFO = true;
    }
}
