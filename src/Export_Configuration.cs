/*
 * Writes the current network, serial and request-table settings to config.csv under the
 * application's data folder as comma-separated rows. Parsing_data_Export reads the values from the
 * interface control and the table control at the moment it is called and replaces any earlier
 * file.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO;

public class Export_Configuration : MonoBehaviour // Export File
{
    public ScrollView_Control Table_Control;
    public Settings_Control SETTINGS;
    public Interface_Control InterFaceControl;
    private string filename;
    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        
    }
    public void Parsing_data_Export()
    {

       
       filename = Application.dataPath + "/config.csv";


         // Passing false overwrites an existing file rather than appending to it.
         TextWriter tw = new StreamWriter(filename, false);



       

     

        tw.WriteLine("IP" + "," + InterFaceControl.IP);
        tw.WriteLine("MASK" + "," + InterFaceControl.MASK);
        tw.WriteLine("GATEWAY" + "," + InterFaceControl.GATEWAY);
        tw.WriteLine("RS485 SPEED" + "," + InterFaceControl.SPEED);

       // PARITY is stored as a code: 1 writes NONE, 2 EVEN and 3 ODD, and any other value writes
       // no parity row at all.
       if(InterFaceControl.PARITY == "1")
       {
        tw.WriteLine("RS485 PARITY" + ","+"NONE");
       }

       if(InterFaceControl.PARITY == "2")
       {
        tw.WriteLine("RS485 PARITY" + ","+"EVEN");
       }
       if(InterFaceControl.PARITY == "3")
       {
        tw.WriteLine("RS485 PARITY" + ","+"ODD");
       }
        tw.WriteLine("RS485 STOP BIT" + "," + InterFaceControl.STOP_BIT);
        tw.WriteLine("PERIOD/TIMEOUT" + "," + InterFaceControl.PERIOD_SP);
        tw.WriteLine("REV" + ",");
        tw.WriteLine("REQUEST TABLE" + ",");
        // Column header row; each request row below writes its fields in this same order.
        tw.WriteLine("#" + "," + "ADR" + "," + "FC" + "," + "ADR FIRST REG" + "," + "NUMBER REG" + "," +
        "COUNT ATTEMPT" + "," + "TIMEOUT" + "," + "ACTION DATA" + ","+"ADR FIRST REG TCP");

            // The request rows are written only when CHECK_TABLE_REQ returns 0; otherwise the file
            // ends after this header.
            if (Table_Control.CHECK_TABLE_REQ() == 0)

            {
                
                
                for (var i = 0; i < Table_Control.NUMBER_REQ; i++)
                {

                   // The first column is the 1-based row number, so the request at index 0 is
                   // written as 1.
                   tw.WriteLine((i+1).ToString("d") + "," + Table_Control.ARRAY_REQ[i].ADR + "," + Table_Control.ARRAY_REQ[i].FC + "," + Table_Control.ARRAY_REQ[i].ADR_FIRST_REG
                    + "," + Table_Control.ARRAY_REQ[i].NUMBER_REG + "," + Table_Control.ARRAY_REQ[i].SET_ATTEMPT + "," + Table_Control.ARRAY_REQ[i].SET_TIMEOUT + "," + Table_Control.ARRAY_REQ[i].CLEAR_BUFF +"," + Table_Control.ARRAY_REQ[i].ADR_TCP);
  
                }
                
                
                tw.Close();
                 
            }
    


            tw.Close();


    }
    
}
