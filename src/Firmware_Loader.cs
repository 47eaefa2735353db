/*
 * Drives a device over TCP port 502 to read and write its stored information block and to upload a
 * firmware image, as a state machine polled on Unity's main thread. TCP_Client_Active runs every
 * Period_call seconds and acts on the STATE string: NONE_CONNECT opens a client, CONNECT lets a
 * pending command take one step, SENT starts the receive, and ACCEPTED or an error lead back to
 * CONNECT or NONE_CONNECT. Each step builds data_tx with an FW_ method and sends it, and a later
 * tick acts on the reply, which the receive has reduced to RECV_COMMAND_TCP. Results reach the
 * screen through STATE_UI and percent_fw_load.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Net.Sockets;
using System;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices;

public class Firmware_Loader : MonoBehaviour
{
    public Firmware_InterfaceControl firmwareControl;
    public TcpClient FW_TCP_CLIENT;
    public NetworkStream FW_TCP_CLIENT_stream;


    /// <summary>
    /// Each reply is read into this buffer after it is zeroed, so bytes past the reply are 0 when
    /// FW_INFO is built from it.
    /// </summary>
    public  byte[] data_rx = new byte[512];
    public  byte[] data_tx= new byte[512];

    private int port = 502;
    public float Period_call = 0.1f;   
    
    /// <summary>
    /// Number of bytes of data_tx actually written to the stream; the FW_ builders set it, usually
    /// shorter than data_tx.
    /// </summary>
    public int LEN_MESSAGE_TX;
    public int LEN_MESSAGE_RX;

    /// <summary>
    /// Connection step, read by TCP_Client_Active on each tick and by the interface script on each
    /// frame.
    /// </summary>
    public string STATE = "NONE_CONNECT";
    public string IP = "192.168.0.10";

    public bool CMD_SEND_GET_INFO;
    public bool CMD_SEND_SET_INFO;
    public bool CMD_SEND_SEND_APP_BIN;

    public byte[] fw_bytes = new byte[500000];
    /// <summary>
    /// Name of the last command built; the receive uses it to decide how to interpret the reply.
    /// </summary>
    public string SEND_COMMAND_TCP = "";
    /// <summary>
    /// Result of the reply to SEND_COMMAND_TCP, consumed by the command steps on a later tick.
    /// </summary>
    public string RECV_COMMAND_TCP = "";
    public string STATE_UI = "";
    /// <summary>
    /// Sub-steps of the multi-tick write and upload sequences; an empty string means not started.
    /// </summary>
    public string STATE_SEND_INFO = "";
    public string STATE_SEND_APP = "";


    /// <summary>
    /// Information block layout, marshalled sequentially; with these fields and sizes it is 88
    /// bytes, used both for the GET_INFO reply and the SET_INFO_DATA message. In a default value
    /// the arrays are null until a read fills them.
    /// </summary>
    [Serializable]
    public struct FW_INFO_Struct
    {
        public uint ip_adr;
        public uint ip_mask;
        public uint ip_gw;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public uint [] MACAddr_flash;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] REV_APP;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] REV_BOOT;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] Device_Name;

        public uint ADR_APP;
        public uint SIZE_APP;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public uint[] ID_mcu;

        public uint Key;
    }

        public FW_INFO_Struct FW_INFO ;
    
    public int fw_lenght;
    public bool bin_ready;
    /// <summary>
    /// Byte offset of the block being sent; it advances only after the device confirms that block.
    /// </summary>
    public int value_count_tx_app;
    public int fw_len_tx;
    /// <summary>
    /// Set once the device has confirmed the last block, telling the upload loop to move on to the
    /// next one.
    /// </summary>
    public bool flag_recv_ok;

    public int percent_fw_load;

    /// <summary>
    /// Copies the first Marshal.SizeOf(T) bytes of the buffer into unmanaged memory and reads T
    /// from there; extra bytes are ignored, and a shorter buffer throws before any copy.
    /// </summary>
    static T BytesToStructure<T>(byte[] bytes)
        {
            int size = Marshal.SizeOf(typeof(T));

            if (bytes.Length < size)
            {
                throw new Exception("Invalid parameter");
            }

            IntPtr ptr = Marshal.AllocHGlobal(size);

            try
            {
                Marshal.Copy(bytes, 0, ptr, size);

                return (T)Marshal.PtrToStructure(ptr, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
     /// <summary>
     /// Writes obj to unmanaged memory and copies out exactly its marshalled size; the memory is
     /// freed even if marshalling throws.
     /// </summary>
     static byte[] StructToByteArray<T>(T obj) where T : struct
        {
            int size = Marshal.SizeOf(obj);
            byte[] bytes = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(obj, ptr, true);
                Marshal.Copy(ptr, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return bytes;
        }

         /// <summary>
         /// Returns the UTF-8 bytes of str in a zeroed array of fixedSize, cut off at fixedSize
         /// when longer. Example: "GET_INFO" with 512 gives 8 text bytes followed by 504 zeros.
         /// </summary>
         static byte[] StringToFixedByteArray(string str,int fixedSize)
        {
            byte[] fixedBytes = new byte[fixedSize];

            byte[] stringBytes = System.Text.Encoding.UTF8.GetBytes(str);

            Array.Copy(stringBytes, fixedBytes, Math.Min(stringBytes.Length, fixedSize));

            return fixedBytes;
        }

    void Start()
    {
        // First poll after 1 second, then one every Period_call seconds until Stop cancels it.
        InvokeRepeating("TCP_Client_Active", 1.0f, Period_call);
        
    }
    public void Stop()
    {
           CancelInvoke("TCP_Client_Active");
    }
        
   
        void Create_ModbusTCP_Client()
    {
        // A client left from a connect that did not connect is closed before it is replaced.
        if (FW_TCP_CLIENT != null)
        {
            FW_TCP_CLIENT.Close();
        }
        FW_TCP_CLIENT = new TcpClient();
        
    }

    void Close_ModbusTCP_Client()
    {
        // Either close can throw, for instance when no stream was ever opened; the error is
        // ignored so STATE still ends at NONE_CONNECT.
        try
        {
            FW_TCP_CLIENT_stream.Close();
            FW_TCP_CLIENT.Close();
            
        }
        catch
        {
            // ignored
        }
        STATE = "NONE_CONNECT";

    }

    /// <summary>
    /// Writes only the first LEN_MESSAGE_TX bytes. SENT makes the next tick start the receive, and
    /// a write error sets ERROR, which leads to a reconnect.
    /// </summary>
    void Send_ModbusTCP_Client()
    {
        try
            {
                
                FW_TCP_CLIENT_stream.Write(data_tx, 0,LEN_MESSAGE_TX);
            }
            catch (Exception ex)
            {
              
              
                STATE = "ERROR";
        
                return;
            }


          STATE = "SENT"; 


    }
    /// <summary>
    /// Loads the image from FW/GW_FW.bin, resolved against the process working directory. A read
    /// failure leaves bin_ready as it was and an empty file sets it false; once true it stays true
    /// in this class, so later uploads reuse the bytes already loaded.
    /// </summary>
    public void Open_File()
    {
            string path = "FW/GW_FW.bin";

         
        try
        {
         fw_bytes = File.ReadAllBytes(path);
         fw_lenght =  fw_bytes.Length;

        }
        
        catch
        {
            fw_lenght = 0;
            return;
        }   
        
        if(fw_lenght>=1)
        {
        bin_ready = true;
        }
        else
        {
        bin_ready =false;
        }


    }
    /// <summary>
    /// Started by TCP_Client_Active on a SENT tick and not awaited. STATE becomes WAIT RECIEVE
    /// before the first await, so later ticks start no second receive. It polls DataAvailable once
    /// per Task.Delay(1), gives up with ERROR_TIMEOUT_RX after more than 10000 waits (at least
    /// about ten seconds), then reads one chunk of up to 512 bytes.
    /// </summary>
    public async void Recieve_ModbusTCP_Client()
    {
        try
        {
           
            STATE = "WAIT RECIEVE";
            LEN_MESSAGE_RX = 0;
            int LEN_ARRAY = 0;
            int timeout_count = 0;
            while (!FW_TCP_CLIENT_stream.DataAvailable)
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
            Array.Clear(data_rx, 0, LEN_ARRAY);
            LEN_MESSAGE_RX = FW_TCP_CLIENT_stream.Read(data_rx, 0, LEN_ARRAY);

            // The reply is interpreted by the command last sent: GET_INFO takes the bytes as the
            // information block, while the others compare the whole received text with one
            // expected word, so any extra byte counts as failure.
            if(SEND_COMMAND_TCP == "GET_INFO")
            {
                // Any reply is accepted here; bytes the device did not send are zero because of
                // the clear above.
                FW_INFO = BytesToStructure<FW_INFO_Struct>(data_rx);
                RECV_COMMAND_TCP = "INFO_RECIEVED";
            }            
            if(SEND_COMMAND_TCP == "SEND_APP")
            {
                if(System.Text.Encoding.UTF8.GetString(data_rx, 0, LEN_MESSAGE_RX)=="MEM_WRITED")
                {
                    RECV_COMMAND_TCP = "MEM_APP_WRITED";
                }
                else
                {
                     RECV_COMMAND_TCP = "MEM_APP_NOT_WRITED";
           
                }
            }

              if(SEND_COMMAND_TCP == "CLEAR_MEM_BOOT")
            {
                if(System.Text.Encoding.UTF8.GetString(data_rx, 0, LEN_MESSAGE_RX)=="MEM_BOOT_CLEARED")
                {
                    RECV_COMMAND_TCP = "MEM_INFO_CLEARED";
                }
                else
                {
                     RECV_COMMAND_TCP = "MEM_INFO_NOT_CLEARED";
           
                }
            }
              if(SEND_COMMAND_TCP == "CLEAR_MEM")
            {
                if(System.Text.Encoding.UTF8.GetString(data_rx, 0, LEN_MESSAGE_RX)=="MEM_CLEARED")
                {
                    RECV_COMMAND_TCP = "MEM_APP_CLEARED";
                }
                else
                {
                     RECV_COMMAND_TCP = "MEM_APP_NOT_CLEARED";
           
                }
            }

             if(SEND_COMMAND_TCP == "SET_INFO_DATA")
            {
                if(System.Text.Encoding.UTF8.GetString(data_rx, 0, LEN_MESSAGE_RX)=="MEM_BOOT_WRITED")
                {
                    RECV_COMMAND_TCP = "MEM_INFO_WRITED";
                }
                else
                {
                     RECV_COMMAND_TCP = "MEM_INFO_NOT_WRITED";
           
                }
            }


           

            
            // ACCEPTED is turned into CONNECT at the end of a tick, and the command step then
            // reads RECV_COMMAND_TCP.
            STATE = "ACCEPTED"; 
            
        }
        catch (Exception ex)
        {
            STATE = "ERROR";
         
        }


    }
   /// <summary>
   /// Waits at most 0.1 s for the connect, holding up the calling tick. Failure or an exception
   /// sets ERROR, which the same tick turns into a close and NONE_CONNECT, so the next tick tries
   /// again with a new client. Nothing inside is awaited, so on success STATE is CONNECT before the
   /// call returns.
   /// </summary>
   public async void Open_ModbusTCP_Client(string IP)
{
    try
    {
            if (FW_TCP_CLIENT.BeginConnect(IP, port, null, null).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(0.1f)) == false)
            {
            STATE = "ERROR";
            return;
            }

    }
    catch (Exception ex)
    {
    STATE = "ERROR";
    return;
    }

                    if (FW_TCP_CLIENT.Connected)
                    {

                    STATE = "CONNECT";
                    // Writes and reads on the stream time out after 1000 ms.
                    FW_TCP_CLIENT.SendTimeout = 1000;
                    FW_TCP_CLIENT.ReceiveTimeout = 1000;
                    FW_TCP_CLIENT_stream = FW_TCP_CLIENT.GetStream();
                    }

}
    
/// <summary>
/// The checks run in order within one tick: a connect that succeeds reaches the CONNECT block in
/// the same tick, and a receive that finds data already waiting can reach ACCEPTED and be switched
/// back to CONNECT before the tick ends.
/// </summary>
public async void TCP_Client_Active()
{
    
    if (STATE == "NONE_CONNECT")
    {
            Create_ModbusTCP_Client();
            Open_ModbusTCP_Client(IP);
            
    }

    if (STATE == "SENT")
        {    
            
            Recieve_ModbusTCP_Client();
          
        }
    if (STATE == "CONNECT")

    {     


        // Writing the information block takes several ticks: clear the stored block, send
        // SET_INFO, send the structure, then check its reply. Parsing_Info_Data runs on every one
        // of these ticks, so the fields are read again each time.
        if(CMD_SEND_SET_INFO == true)
        {
           
            // Fields that do not parse, or no info read yet, end the command before anything is
            // cleared or written on the device.
            try
            {
                Parsing_Info_Data();
            }
            catch
            {
                CMD_SEND_SET_INFO = false;
                STATE_SEND_INFO = "";
                STATE_UI = "MEM_INFO_NOT_WRITED";
                return;
            }
        
            if (STATE_SEND_INFO=="")
            {
                // Key is the sum of the top bytes of the three ID words, the same value Check_PW
                // compares the password to.
                FW_INFO.Key = (FW_INFO.ID_mcu[0]>> 24) + (FW_INFO.ID_mcu[1]>> 24)+(FW_INFO.ID_mcu[2]>> 24);
                STATE_SEND_INFO = "SEND_CLEAR";
                FW_CLEAR_MEM_INFO();
                Send_ModbusTCP_Client();
                return;
            }

            else if ((RECV_COMMAND_TCP !="MEM_INFO_CLEARED")&&(STATE_SEND_INFO == "SEND_CLEAR"))
            {
                 
                // A clear that did not report MEM_INFO_CLEARED ends the command without writing
                // anything.
                CMD_SEND_SET_INFO = false;
                STATE_SEND_INFO = "";
                STATE_UI = "MEM_INFO_NOT_CLEARED"; 
                return;
                 
            }

            else if((RECV_COMMAND_TCP == "MEM_INFO_CLEARED")&&(STATE_SEND_INFO == "SEND_CLEAR"))
            {
                STATE_SEND_INFO = "INFO_CLEARED";
               


            }
             if (STATE_SEND_INFO== "INFO_CLEARED")
            {
                // Thread.Sleep pauses Unity's main thread for 250 ms before and again after
                // SET_INFO.
                System.Threading.Thread.Sleep(250);
                FW_SET_INFO();
                Send_ModbusTCP_Client();
                // Forcing CONNECT over the SENT set by the send skips reading a reply to SET_INFO,
                // so the next tick goes straight to sending the structure.
                STATE = "CONNECT";
                STATE_SEND_INFO = "SEND_SET_INFO";
                System.Threading.Thread.Sleep(250);
                return;
            }
            
             else if (STATE_SEND_INFO == "SEND_SET_INFO")
            {
                STATE_SEND_INFO = "SEND_SET_INFO_DATA";
                FW_SET_INFO_DATA();
                Send_ModbusTCP_Client();
                return;
                 
            }
            
            
            else if((RECV_COMMAND_TCP == "MEM_INFO_WRITED")&&(STATE_SEND_INFO == "SEND_SET_INFO_DATA"))
            {
                // Reached on the tick after the structure's reply; any other reply, or a step out
                // of order, reports MEM_INFO_NOT_WRITED.
                STATE_UI = "MEM_INFO_WRITED";
               
            }
            else
            {
                 STATE_UI = "MEM_INFO_NOT_WRITED";
            }

            // Resetting every step field lets the next request start again from the clear.
            CMD_SEND_SET_INFO = false;
            RECV_COMMAND_TCP = "";
            SEND_COMMAND_TCP = "";
            STATE_SEND_INFO = "";
         }
         if(CMD_SEND_GET_INFO == true)
        {
            // The first tick sends GET_INFO and a later CONNECT tick reports the result. After a
            // failed receive, the reconnect reaches the else branch with no reply, so
            // INFO_NOT_RECIEVED is shown.
            if (SEND_COMMAND_TCP != "GET_INFO")
            {
                 STATE_UI = "GET_INFO";
                FW_GET_INFO();
                Send_ModbusTCP_Client();
                return; 
            }
            else
            {
                if (RECV_COMMAND_TCP=="INFO_RECIEVED")
                {
                STATE_UI = "INFO_RECIEVED";
               
                }
            
                else
                {
                STATE_UI = "INFO_NOT_RECIEVED";
                }
                CMD_SEND_GET_INFO = false;
                RECV_COMMAND_TCP = "";
                SEND_COMMAND_TCP = "";
                
            }
           




        }

        if(CMD_SEND_SEND_APP_BIN == true)
        {
            
            

           
            // The image is loaded on first use; a missing or empty file ends the command with
            // NOT_BIN.
            if(bin_ready == false)
            {
                Open_File();
                
                if(bin_ready ==false)
                {
                    CMD_SEND_SEND_APP_BIN = false;
                    STATE_UI ="NOT_BIN";

                    return;
                }
            }

            
          
            // Upload order: CLEAR_MEM, then PROGRAM_MEM, then the image in blocks of up to 256
            // bytes, each confirmed by the device, then PROGRAM_MEM_COMPLETE.
            if (STATE_SEND_APP=="")
            {
                STATE_SEND_APP = "SEND_CLEAR";
                FW_CLEAR_MEM_APP();
                Send_ModbusTCP_Client();
                STATE_UI = "SET_CLEAR_MEM"; 
                return;
                 
            }
            
         
            else if ((RECV_COMMAND_TCP !="MEM_APP_CLEARED")&&(STATE_SEND_APP == "SEND_CLEAR"))
            { 
                 
                CMD_SEND_SEND_APP_BIN =false;
                flag_recv_ok = false;
                STATE_UI = "MEM_APP_NOT_CLEARED";
                SEND_COMMAND_TCP ="";
                RECV_COMMAND_TCP = "";
                return;
                 
            }

            
            
            else if((RECV_COMMAND_TCP == "MEM_APP_CLEARED")&&(STATE_SEND_APP == "SEND_CLEAR"))
            {
                
               FW_SET_PROGRAM_MEM();
               Send_ModbusTCP_Client();
               STATE_SEND_APP = "READY_SEND_APP";
               // CONNECT skips reading a PROGRAM_MEM reply, so the next tick sends the first
               // block.
               STATE = "CONNECT";
               // The first block is the whole file where the file is shorter than one block.
               fw_len_tx = Math.Min(256, fw_lenght);
               value_count_tx_app = 0;
               flag_recv_ok = false;
               percent_fw_load = 0;
               STATE_UI = "MEM_APP_CLEARED";
               return;

               
            }
            
            // After a confirmed block the loop moves the offset on, then either sends the next
            // block and returns or breaks once every byte is confirmed. Example with a 600-byte
            // image: blocks go out at offsets 0, 256 and 512 with lengths 256, 256 and 88, the bar
            // shows 0, 42 and 85 percent, and after the third confirmation value_count_tx_app
            // reaches 600 and the loop ends.
            do
            {   
                
                
                
                  
                
                if(flag_recv_ok == true)
                {   
                    
                    // Moves past the block just confirmed and sets the next length: from offset
                    // 256 of 600 the offset becomes 512 and the next length 88; from offset 512,
                    // only 88 bytes remain, so the offset becomes 600.
                    if((fw_lenght-value_count_tx_app)<256)
                    {
                        fw_len_tx = (fw_lenght-value_count_tx_app);
                        value_count_tx_app = value_count_tx_app + fw_len_tx;
                    }
                    else
                    {
                        
                        fw_len_tx = 256;
                        value_count_tx_app = value_count_tx_app +256;
                        if((fw_lenght-value_count_tx_app)<256)
                        {
                            fw_len_tx = (fw_lenght-value_count_tx_app);
                        }
                    }
                   
                   
                   
                 
                    // Every byte is confirmed, so the loop is left and the completion message
                    // follows below.
                    if(fw_lenght == value_count_tx_app)
                    {
                        CMD_SEND_SEND_APP_BIN = false;
                        flag_recv_ok = false;
                        STATE = "CONNECT";
                        
                        break;
                    }
                    
                }

                 if (STATE_SEND_APP== "READY_SEND_APP")
                {
                    // Sends the block at the current offset; STATE becomes SENT, so the reply is
                    // read before this code runs again.
                    FW_SEND_APP(value_count_tx_app,fw_len_tx);
                    Send_ModbusTCP_Client();
                    STATE_SEND_APP = "SEND_APP";
                    STATE_UI = "SEND_APP";
                    flag_recv_ok = false;
                    return;
                }
                else if((RECV_COMMAND_TCP == "MEM_APP_WRITED")&&(STATE_SEND_APP == "SEND_APP"))
                {
                    flag_recv_ok = true;
                    STATE_SEND_APP = "READY_SEND_APP";
                    // Integer percent of the offset of the block just confirmed: offset 512 of 600
                    // gives 51200 / 600 = 85.
                    percent_fw_load = ((value_count_tx_app*100)/fw_lenght);
                    
                    
                }
                else
                {
                  
                  // Any other reply marks the upload as failed, and the check below then sends no
                  // completion message.
                  RECV_COMMAND_TCP = "ERROR";
        
                    break;
                }


              }while (value_count_tx_app<fw_lenght);

             if(RECV_COMMAND_TCP != "ERROR")
             {
                // CONNECT after the send skips reading a reply to PROGRAM_MEM_COMPLETE.
                FW_SET_PROGRAM_MEM_COMPLETE();
                
                Send_ModbusTCP_Client();
                STATE = "CONNECT";

                SEND_COMMAND_TCP = "";
                RECV_COMMAND_TCP = "";

                STATE_UI = "MEM_APP_WRITED";
                CMD_SEND_SEND_APP_BIN = false;
                percent_fw_load=0;
                STATE_SEND_APP = "";

                
                

             }
             else 
             {
                
                STATE_UI = "MEM_APP_NOT_WRITED";
                STATE = "CONNECT";
                CMD_SEND_SEND_APP_BIN = false;
                flag_recv_ok = false;
                percent_fw_load=0;
                SEND_COMMAND_TCP = "";
                RECV_COMMAND_TCP = "";
                STATE_SEND_APP = "";
               



             }
           



        }
        
        
       
    }
    


    if (STATE == "ACCEPTED")
        {
            STATE = "CONNECT";
        }
    // A reply that never came is handled as an error, so the next ticks connect again.
    if (STATE == "ERROR" || STATE == "ERROR_TIMEOUT_RX")
        {


            // The receive buffer is zeroed so no bytes of an old reply remain for the next
            // connection.
            Array.Clear(data_rx, 0, data_rx.Length);
            STATE = "NONE_CONNECT";
            if (FW_TCP_CLIENT != null)
            {
                FW_TCP_CLIENT.Close();
            }

            Close_ModbusTCP_Client();
        }

    


}




    public void FW_GET_INFO()
    {
        string data = "GET_INFO";
        SEND_COMMAND_TCP = data;
        data_tx = StringToFixedByteArray(data,512);
        LEN_MESSAGE_TX = data.Length;
    }
    public void FW_SET_INFO()
    {
        string data = "SET_INFO";
        SEND_COMMAND_TCP = data;
        data_tx = StringToFixedByteArray(data,512);
        LEN_MESSAGE_TX = data.Length;
    }
    public void FW_SET_INFO_DATA()
    {
        SEND_COMMAND_TCP = "SET_INFO_DATA";
        data_tx = StructToByteArray(FW_INFO);
        LEN_MESSAGE_TX = Marshal.SizeOf(FW_INFO);
    }
    public void FW_CLEAR_MEM_INFO()
    {
         string data = "CLEAR_MEM_BOOT";
        SEND_COMMAND_TCP = data;
        data_tx =  StringToFixedByteArray(data,512);
        LEN_MESSAGE_TX = data.Length;
    }
    public void FW_CLEAR_MEM_APP()
    {
        string data = "CLEAR_MEM";
        SEND_COMMAND_TCP = data;
        data_tx = StringToFixedByteArray(data,512);
        LEN_MESSAGE_TX = data.Length;
    }
    public void FW_SET_PROGRAM_MEM()
    {
        string data = "PROGRAM_MEM";
        SEND_COMMAND_TCP = data;
        data_tx = StringToFixedByteArray(data,512);
        LEN_MESSAGE_TX = data.Length;
    }

     public void FW_SET_PROGRAM_MEM_COMPLETE()
    {
        string data = "PROGRAM_MEM_COMPLETE";
        SEND_COMMAND_TCP = data;
        data_tx = StringToFixedByteArray(data,512);
        LEN_MESSAGE_TX = data.Length;
    }

    /// <summary>
    /// Copies len bytes from offset index to the start of data_tx but always sends 256 bytes, so a
    /// shorter last block goes out followed by whatever data_tx held past it. A failed copy sets
    /// RECV_COMMAND_TCP to ERROR_BUFF.
    /// </summary>
    public void FW_SEND_APP(int index,int len)
    {
        try
        {
        Array.Copy(fw_bytes, index,data_tx,0, len);
        }
        catch
        {
            RECV_COMMAND_TCP = "ERROR_BUFF";
            
        }
        SEND_COMMAND_TCP = "SEND_APP";
        LEN_MESSAGE_TX = 256;
    }
    /// <summary>
    /// The button handlers only raise flags; the next CONNECT tick acts on them.
    /// </summary>
    public void UI_CMD_GET_INFO()
    {
        CMD_SEND_GET_INFO = true;
        
               
    }
     public void UI_CMD_SEND_INFO()
    {
        CMD_SEND_SET_INFO = true;

    }

     public void UI_CMD_SEND_APP()
    {
        CMD_SEND_SEND_APP_BIN = true;
        
               
    
    }

    /// <summary>
    /// Copies the edited fields into FW_INFO before a write. A field that is too long or does not
    /// parse throws, and TCP_Client_Active catches that to abort the write. The arrays come from an
    /// earlier read, so without one the first array access throws.
    /// </summary>
    public void Parsing_Info_Data()
    {
        string data = firmwareControl.InputField_Device_Name.text;
        // Names longer than 20 characters are rejected and shorter ones are padded with spaces, so
        // exactly 20 ASCII bytes are stored.
        if(data.Length>20)
        {
            throw new FormatException("Device_Name");
        }
         while (data.Length<20)
        {
            data = data + " ";
        }


        FW_INFO.Device_Name = System.Text.Encoding.ASCII.GetBytes(data);



        // 23 characters fits six values of up to three digits with five dots. Each part must parse
        // as a byte from 0 to 255; more than six parts throws on the array index, and fewer leave
        // the remaining entries as read.
        if(firmwareControl.InputField_MAC.text.Length > 23)
        {
            throw new FormatException("MAC");
        }
        string[] macParts = firmwareControl.InputField_MAC.text.Split('.');
        for (int i = 0; i < macParts.Length; ++i)
        {
        FW_INFO.MACAddr_flash[i] = byte.Parse(macParts[i]);
        }

       if(firmwareControl.InputField_REV_APP.text.Length > 7)
        {
            throw new FormatException("REV_APP");
        }
        string[] revAppParts = firmwareControl.InputField_REV_APP.text.Split('.');
        for (int i = 0; i < revAppParts.Length; ++i)
        {
        FW_INFO.REV_APP[i] =byte.Parse(revAppParts[i]);
        }

         if(firmwareControl.InputField_REV_BOOT.text.Length > 7)
        {
            throw new FormatException("REV_BOOT");
        }
        string[] revBootParts = firmwareControl.InputField_REV_BOOT.text.Split('.');
        for (int i = 0; i < revBootParts.Length; ++i)
        {
        FW_INFO.REV_BOOT[i] = byte.Parse(revBootParts[i]);
        }


         




    }



   
}
