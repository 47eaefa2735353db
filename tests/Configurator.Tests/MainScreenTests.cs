/*
 * Exercises the main screen against the stub device. The tests cover connecting and the automatic
 * search that reads settings and the request table, watching rows, and writing settings and
 * requests. They also cover refusing bad input, editing rows, and exporting and importing
 * config.csv. A Session can start with register=value pairs. The table keeps each request column
 * in a block of 100 registers from 43000, with one register per row, as OneRow shows. Commands are
 * given as text and results are polled with Until, because replies and screen changes arrive on
 * later frames.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Player;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Configurator.Tests
{
    public class MainScreenTests
    {
        private const string Popup = "INFO_POPUP/Text";

        // One request: address 5, FC 3, first register 10, 2 registers, 3 attempts, 500 ms, DELETE.
        private static readonly string[] OneRow = { "43000=5", "43100=3", "43200=10", "43300=2", "43400=3", "43500=500", "43600=1" };

        /// <summary>
        /// Builds the path to one cell of a table row. Rows are the children of Table/Content,
        /// addressed by index from 0.
        /// </summary>
        private static string Row(int row, string cell)
        {
            return "Table/Content/" + row + "/" + cell;
        }

        [Fact]
        public void Connect_and_disconnect_move_the_state_label_and_the_buttons()
        {
            using var s = new Session();
            Assert.Equal("Нет соединения", s.Text("Label_State"));
            // Before a connection, Save_settings is refused.
            Assert.StartsWith("refused", s.Do("click Save_settings"));

            s.Connect();
            Assert.Equal("Подключено", s.Text("Label_State"));
            Assert.True(s.Shown("Save_requests") && s.Shown("Add") && s.Shown("Export") && s.Shown("Import"));

            // Disconnect is accepted at once, but the label changes only on a later frame, hence
            // Until.
            Assert.Equal("", s.Do("click Disconnect"));
            Assert.True(s.Until(() => s.Text("Label_State") == "Нет соединения"));
            Assert.StartsWith("refused", s.Do("click Save_settings"));
        }

        [Fact]
        public void A_device_that_never_answers_is_let_go_and_connected_again()
        {
            using var s = new Session();
            TcpListener silent = s.ReplaceDevice();
            // A shorter Period_call keeps the test quick.
            s.Get<TCP_Control>("Controller").Period_call = 0.05f;
            s.Do("type IP 127.0.0.1");
            s.Do("click Connect");
            // The first connection is accepted and held open, and it never gets a reply.
            Assert.True(s.Until(() => silent.Pending()));
            using TcpClient first = silent.AcceptTcpClient();

            // A second pending connection shows the screen let the silent one go and connected
            // again.
            Assert.True(s.Until(() => silent.Pending(), 180, 0));
        }

        [Fact]
        public void Search_on_connect_fills_the_settings_and_the_table()
        {
            using var s = new Session(OneRow.Concat(new[] { "47005=255", "47012=19200", "47013=2", "47014=3", "47015=500" }).ToArray());
            s.Connect();

            Assert.Equal("127.0.0.1", s.Text("ModBus_TCP_Group/Input_IP"));
            Assert.Equal("255.255.0.0", s.Text("ModBus_TCP_Group/Input_MASK"));
            Assert.Equal("127.0.0.1", s.Text("ModBus_TCP_Group/Input_GATEWAY"));
            Assert.Equal("19200", s.Caption("ModBus_RTU_Group/Dropdown_SPEED"));
            Assert.Equal("2", s.Caption("ModBus_RTU_Group/Dropdown_STOP_BIT"));
            Assert.Equal("ODD", s.Caption("ModBus_RTU_Group/Dropdown_PARITY"));
            Assert.Equal("500", s.Caption("ModBus_RTU_Group/Dropdown_PERIOD"));

            Assert.Equal(1, Commands.Find("Table/Content").transform.childCount);
            Assert.Equal("5", s.Text(Row(0, "ADR/INPUTFIELD_ADR_REQ")));
            Assert.Equal("3", s.Caption(Row(0, "FC")));
            Assert.Equal("10", s.Text(Row(0, "ADR_FR/INPUTFIELD_ADR_FR")));
            Assert.Equal("2", s.Text(Row(0, "COUNT_REG/INPUTFIELD_COUNT_REG")));
            Assert.Equal("3", s.Caption(Row(0, "COUNT_ATTEMPT")));
            Assert.Equal("500", s.Caption(Row(0, "TIMEOUT")));
            Assert.Equal("DELETE", s.Caption(Row(0, "ACTION_CONNECT")));
            // The settings block is read as one request for 16 registers, and only once.
            Assert.Single(s.Log.ToString().Split('\n'), line => line.Contains("read 16 registers from 47000"));
        }

        [Fact]
        public void Settings_that_come_in_two_parts_are_read_whole()
        {
            using var s = new Session();
            TcpListener device = s.ReplaceDevice();
            // The settings block: 127.0.0.1, 255.0.0.0, 127.0.0.1, 19200, one stop bit, parity 1, period 500.
            byte[] reply = { 0, 0, 0, 0, 0, 35, 0xFF, 3, 32, 0, 127, 0, 0, 0, 0, 0, 1, 0, 255, 0, 0, 0, 0, 0, 0,
                0, 127, 0, 0, 0, 0, 0, 1, 0x4B, 0x00, 0, 1, 0, 1, 0x01, 0xF4 };
            // Each connection is served, as a connect that outlasts its 0.1 s wait is dropped and made again.
            Task.Run(() =>
            {
                while (true)
                {
                    using TcpClient client = device.AcceptTcpClient();
                    // An IOException from a connection the client has dropped is ignored, so the
                    // loop goes on to serve the next connection.
                    try
                    {
                        // A request is 12 bytes: the 7-byte MODBUS TCP header, the function code,
                        // the first register and the count.
                        client.GetStream().ReadExactly(new byte[12]);
                        // The reply is 41 bytes: 9 bytes of header, function code and byte count,
                        // plus 32 data bytes for 16 registers. It is sent as 20 bytes, then the
                        // other 21 after 300 ms, so the reader must wait for the rest.
                        client.GetStream().Write(reply, 0, 20);
                        Thread.Sleep(300);
                        client.GetStream().Write(reply, 20, reply.Length - 20);
                    }
                    catch (IOException)
                    {
                    }
                }
            });
            s.Get<TCP_Control>("Controller").Period_call = 0.05f;
            s.Do("type IP 127.0.0.1");
            s.Do("click Connect");

            // 0x4B00 is 19200 and 0x01F4 is 500. Both sit in the second part, so they show only if
            // the two parts were joined.
            Assert.True(s.Until(() => s.Caption("ModBus_RTU_Group/Dropdown_SPEED") == "19200"));
            Assert.Equal("500", s.Caption("ModBus_RTU_Group/Dropdown_PERIOD"));
        }

        [Fact]
        public void Watching_shows_each_rows_state_memory_address_and_values_past_the_first_hundred_words()
        {
            // Two rows read into the input buffer and two into the output buffer, the first of each 100 words long.
            using var s = new Session("43000=1", "43001=2", "43002=3", "43003=4", "43100=3", "43101=3", "43102=16", "43103=16",
                "43300=100", "43301=2", "43302=100", "43303=2", "43800=1", "43801=11", "43802=2", "43803=5",
                "45000=123", "45100=7", "45101=8", "46000=4", "46100=9");
            s.Connect();
            // Waiting for the last row's value means every row has been read. The first row alone
            // spans 100 words.
            Assert.True(s.Until(() => s.Get<Dropdown>(Row(3, "REGS")).options.Any(o => o.text == "46100 = 9"), 30));

            string[] states = Enumerable.Range(0, 4).Select(i => s.Text(Row(i, "STATE/Text"))).ToArray();
            Assert.Equal(new[] { "Ошибок нет", "Нет связи", "Ошибка", "Ошибка CRC" }, states);
            string[] addresses = Enumerable.Range(0, 4).Select(i => s.Text(Row(i, "ADR_MEM/INPUTFIELD_ADR_MEM"))).ToArray();
            // Memory addresses stack within each buffer: FC 3 rows start at 45000 and FC 16 rows
            // at 46000, each placed after the previous row's count. That gives 45000, then 45000 +
            // 100 = 45100, then 46000 and 46000 + 100 = 46100.
            Assert.Equal(new[] { "45000", "45100", "46000", "46100" }, addresses);

            // The first row lists all 100 of its words, each shown as address = value.
            Assert.Equal(100, s.Get<Dropdown>(Row(0, "REGS")).options.Count);
            Assert.Equal("45000 = 123", s.Get<Dropdown>(Row(0, "REGS")).options[0].text);
            Assert.Equal(new[] { "45100 = 7", "45101 = 8" }, s.Get<Dropdown>(Row(1, "REGS")).options.Select(o => o.text));
            Assert.Equal("46000 = 4", s.Get<Dropdown>(Row(2, "REGS")).options[0].text);
        }

        [Fact]
        public void Typing_a_count_rebuilds_the_register_list_and_an_unfinished_one_moves_no_address()
        {
            using var s = new Session(OneRow);
            s.Connect();
            s.Do("click Add");
            // '-' is an unfinished number. The wait lets frames run, and the first row's memory
            // address must stay 45000.
            s.Do("type " + Row(1, "COUNT_REG/INPUTFIELD_COUNT_REG") + " -");
            s.Do("wait 0.2");
            Assert.Equal("45000", s.Text(Row(0, "ADR_MEM/INPUTFIELD_ADR_MEM")));

            // A finished count of 3 rebuilds the first row's register list to three entries.
            s.Do("type " + Row(0, "COUNT_REG/INPUTFIELD_COUNT_REG") + " 3");
            s.Do("wait 0.2");
            Assert.Equal(3, s.Get<Dropdown>(Row(0, "REGS")).options.Count);
        }

        [Fact]
        public void Save_settings_writes_the_sixteen_registers_and_tells_it_once_the_poll_lets_it_through()
        {
            using var s = new Session(OneRow);
            s.Connect();
            // Editing starts only once the controller's CMD_RECV_INPUT_BUF flag is set.
            Assert.True(s.Until(() => s.Get<TCP_Control>("Controller").CMD_RECV_INPUT_BUF));
            s.Do("type ModBus_TCP_Group/Input_IP 127.0.0.5");
            s.Do("type ModBus_TCP_Group/Input_MASK 255.255.255.0");
            s.Do("pick ModBus_RTU_Group/Dropdown_SPEED 5");
            s.Do("pick ModBus_RTU_Group/Dropdown_STOP_BIT 1");
            s.Do("pick ModBus_RTU_Group/Dropdown_PARITY 1");
            s.Do("pick ModBus_RTU_Group/Dropdown_PERIOD 8");
            s.Do("click Save_settings");

            Assert.True(s.Until(() => s.Text(Popup) == "Настройки записаны"));
            // The twelve octets of IP, mask and gateway come first. Picked indexes are stored as
            // values: speed index 5 is 38400, stop bit 1 is 2, parity 1 is 2 and period 8 is 3000.
            ushort[] expected = { 127, 0, 0, 5, 255, 255, 255, 0, 127, 0, 0, 1, 38400, 2, 2, 3000 };
            Assert.Equal(expected, s.Device.Registers.Skip(47000).Take(16));
        }

        [Fact]
        public void Bad_address_fields_turn_red_and_nothing_is_sent_until_they_are_mended()
        {
            using var s = new Session();
            s.Connect();
            // 300 is over 255 and the gateway has only three octets. The mask is left valid.
            s.Do("type ModBus_TCP_Group/Input_IP 300.0.0.1");
            s.Do("type ModBus_TCP_Group/Input_GATEWAY 127.0.0");
            s.Do("click Save_settings");

            Assert.True(s.Until(() => s.Text(Popup) == "Ошибка записи настроек"));
            Assert.Equal(Color.red, s.Get<RawImage>("ModBus_TCP_Group/Input_IP").color);
            Assert.Equal(Color.red, s.Get<RawImage>("ModBus_TCP_Group/Input_GATEWAY").color);
            Assert.NotEqual(Color.red, s.Get<RawImage>("ModBus_TCP_Group/Input_MASK").color);
            // 47000 still holds 127, the first octet of the unchanged address, so nothing was
            // sent.
            Assert.Equal(127, s.Device.Registers[47000]);

            s.Do("type ModBus_TCP_Group/Input_IP 127.0.0.7");
            s.Do("type ModBus_TCP_Group/Input_GATEWAY 127.0.0.1");
            s.Do("click Save_settings");
            Assert.True(s.Until(() => s.Text(Popup) == "Настройки записаны"));
            // Once the fields are corrected, 47003 gets the last octet of 127.0.0.7.
            Assert.Equal(7, s.Device.Registers[47003]);
        }

        [Fact]
        public void Editing_the_table_adds_moves_deletes_and_renumbers_rows()
        {
            using var s = new Session();
            s.Connect();
            for (int i = 0; i < 3; i++)
            {
                s.Do("click Add");
                s.Do("type " + Row(i, "ADR/INPUTFIELD_ADR_REQ") + " " + (i + 1));
            }
            // Rows are read from the live child count, so the list follows removals made at the
            // end of a frame.
            string[] Addresses() => Enumerable.Range(0, Commands.Find("Table/Content").transform.childCount).Select(i => s.Text(Row(i, "ADR/INPUTFIELD_ADR_REQ"))).ToArray();

            // Each move or delete takes effect on a later frame, hence each wait. Up on the third
            // row gives 1,3,2, Delete on the first gives 3,2, and Down on the first gives 2,3.
            s.Do("click " + Row(2, "Up"));
            s.Do("wait 0.1");
            Assert.Equal(new[] { "1", "3", "2" }, Addresses());
            s.Do("click " + Row(0, "Delete"));
            s.Do("wait 0.1");
            Assert.Equal(new[] { "3", "2" }, Addresses());
            s.Do("click " + Row(0, "Down"));
            s.Do("wait 0.1");
            Assert.Equal(new[] { "2", "3" }, Addresses());
            // The N column is renumbered from 1 after the edits.
            Assert.Equal(new[] { "1", "2" }, new[] { s.Text(Row(0, "N/Text")), s.Text(Row(1, "N/Text")) });
        }

        [Fact]
        public void Save_requests_writes_the_eight_blocks_and_tells_it()
        {
            using var s = new Session();
            s.Connect();
            s.Do("click Add");
            s.Do("type " + Row(0, "ADR/INPUTFIELD_ADR_REQ") + " 7");
            s.Do("pick " + Row(0, "FC") + " 7");
            s.Do("type " + Row(0, "ADR_FR/INPUTFIELD_ADR_FR") + " 100");
            s.Do("type " + Row(0, "COUNT_REG/INPUTFIELD_COUNT_REG") + " 3");
            s.Do("pick " + Row(0, "COUNT_ATTEMPT") + " 1");
            s.Do("pick " + Row(0, "TIMEOUT") + " 4");
            s.Do("pick " + Row(0, "ACTION_CONNECT") + " 1");
            s.Do("click Save_requests");

            Assert.True(s.Until(() => s.Text(Popup) == "Запросы записаны"));
            // Column k of row 0 sits at 43000 + 100k, so this reads the single row across all
            // eight blocks.
            ushort[] row = Enumerable.Range(0, 8).Select(k => s.Device.Registers[43000 + 100 * k]).ToArray();
            // Picked indexes are stored as values: FC index 7 is 16, attempts index 1 is 2 and
            // timeout index 4 is 1000. The eighth block holds 1 for the row.
            Assert.Equal(new ushort[] { 7, 16, 100, 3, 2, 1000, 1, 1 }, row);
            // With one row, the eighth block's second register stays 0.
            Assert.Equal(0, s.Device.Registers[43701]);
        }

        [Fact]
        public void Bad_rows_turn_red_with_the_table_popup_and_nothing_is_written()
        {
            using var s = new Session(OneRow);
            s.Connect();
            s.Do("click Add");
            // Address 0 and count 200 are out of range, while first register 1 is valid. So only
            // those two cells turn red, and the valid first row does not.
            s.Do("type " + Row(1, "ADR/INPUTFIELD_ADR_REQ") + " 0");
            s.Do("type " + Row(1, "ADR_FR/INPUTFIELD_ADR_FR") + " 1");
            s.Do("type " + Row(1, "COUNT_REG/INPUTFIELD_COUNT_REG") + " 200");
            // A snapshot of all registers, compared after a wait to show that none was written.
            ushort[] before = s.Device.Registers.ToArray();
            s.Do("click Save_requests");

            Assert.True(s.Until(() => s.Text(Popup) == "Проверьте запросы на корректность"));
            Assert.Equal(Color.red, s.Get<RawImage>(Row(1, "ADR/INPUTFIELD_ADR_REQ")).color);
            Assert.Equal(Color.red, s.Get<RawImage>(Row(1, "COUNT_REG/INPUTFIELD_COUNT_REG")).color);
            Assert.NotEqual(Color.red, s.Get<RawImage>(Row(1, "ADR_FR/INPUTFIELD_ADR_FR")).color);
            Assert.NotEqual(Color.red, s.Get<RawImage>(Row(0, "ADR/INPUTFIELD_ADR_REQ")).color);
            s.Do("wait 0.5");
            Assert.Equal(before, s.Device.Registers);
        }

        [Fact]
        public void Export_writes_the_settings_and_the_table_to_config_csv()
        {
            using var s = new Session(OneRow);
            s.Connect();
            s.Do("click Export");

            Assert.True(s.Until(() => s.Text(Popup) == "Экспорт завершен"));
            // The request row lists OneRow's values in column order and ends with the row's memory
            // address, 45000.
            string[] expected =
            {
                "IP,127.0.0.1", "MASK,255.0.0.0", "GATEWAY,127.0.0.1", "RS485 SPEED,9600", "RS485 PARITY,NONE", "RS485 STOP BIT,1",
                "PERIOD/TIMEOUT,100", "REV,", "REQUEST TABLE,", "#,ADR,FC,ADR FIRST REG,NUMBER REG,COUNT ATTEMPT,TIMEOUT,ACTION DATA,ADR FIRST REG TCP",
                "1,5,3,10,2,3,500,DELETE,45000",
            };
            Assert.Equal(expected, File.ReadAllLines(Path.Combine(s.Folder, "config.csv")));
        }

        [Fact]
        public void Import_brings_back_the_form_and_the_table_in_two_clicks()
        {
            // 43001, 43101 and 43301 add a second row: address 6, FC 16, one register.
            using var s = new Session(OneRow.Concat(new[] { "43001=6", "43101=16", "43301=1" }).ToArray());
            s.Connect();
            s.Do("click Export");
            Assert.True(s.Until(() => File.Exists(Path.Combine(s.Folder, "config.csv"))));
            // The form and table are changed after the export, so only a working import can
            // restore them.
            s.Do("type ModBus_TCP_Group/Input_IP 127.0.0.9");
            s.Do("pick ModBus_RTU_Group/Dropdown_SPEED 0");
            s.Do("click " + Row(1, "Delete"));
            s.Do("type " + Row(0, "ADR/INPUTFIELD_ADR_REQ") + " 99");
            s.Do("wait 0.5");

            // Each import runs after the button's 0.1 s delay, so each click waits for its outcome.
            s.Do("click Import");
            // The first import leaves the table with no rows, and the second fills both rows back.
            Assert.True(s.Until(() => Commands.Find("Table/Content").transform.childCount == 0));
            s.Do("click Import");
            Assert.True(s.Until(() => Commands.Find("Table/Content").transform.childCount == 2));

            // The values match what was exported, not the edits made afterwards.
            Assert.Equal("127.0.0.1", s.Text("ModBus_TCP_Group/Input_IP"));
            Assert.Equal("9600", s.Caption("ModBus_RTU_Group/Dropdown_SPEED"));
            Assert.Equal(new[] { "5", "6" }, new[] { s.Text(Row(0, "ADR/INPUTFIELD_ADR_REQ")), s.Text(Row(1, "ADR/INPUTFIELD_ADR_REQ")) });
            Assert.Equal("3", s.Caption(Row(0, "COUNT_ATTEMPT")));
            Assert.Equal("16", s.Caption(Row(1, "FC")));
        }

        [Fact]
        public void Import_steps_over_empty_rows_and_takes_a_last_row_with_no_newline_and_no_action_word()
        {
            using var s = new Session();
            s.Connect();
            // The first row uses SAVE. An all-empty row follows, then a last row with no action
            // word and no final newline.
            File.WriteAllText(Path.Combine(s.Folder, "config.csv"), "IP,127.0.0.1\nMASK,255.0.0.0\nGATEWAY,127.0.0.1\nRS485 SPEED,9600\n" +
                "RS485 PARITY,NONE\nRS485 STOP BIT,1\nPERIOD/TIMEOUT,100\nREV,\nREQUEST TABLE,\n#,ADR,FC,ADR FIRST REG,NUMBER REG,COUNT ATTEMPT,TIMEOUT,ACTION DATA,ADR FIRST REG TCP\n" +
                "1,5,3,10,2,3,500,SAVE,45000\n,,,,,,,,\n2,6,16,10,1,3,500,,46000");
            s.Do("click Import");

            Assert.True(s.Until(() => Commands.Find("Table/Content").transform.childCount == 2));
            Assert.Equal("6", s.Text(Row(1, "ADR/INPUTFIELD_ADR_REQ")));
            // A missing action word gives DEFAULT.
            Assert.Equal("DEFAULT", s.Caption(Row(1, "ACTION_CONNECT")));
        }

        [Fact]
        public void Firmware_button_swaps_the_main_screen_for_the_firmware_screen()
        {
            using var s = new Session();
            s.Connect();
            s.OpenFirmware();

            // Label_State belongs to the main screen and is gone after the swap.
            Assert.Null(Commands.Find("Label_State"));
            Assert.True(s.Shown("Get_info") && s.Shown("Close"));
        }
    }
}
