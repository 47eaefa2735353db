/*
 * Drives the firmware screen through a Session by text commands (click, type, wait) and checks its
 * labels, its popup text and the stub device's stored record and firmware bytes. Each test opens
 * its own Session and reaches the screen with OpenFirmware. Until is used wherever the result only
 * appears on a later frame. Unlock is the shared step: it reads the device info and confirms a
 * password, and the fields can be edited only after that.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Player;
using UnityEngine.UI;
using Xunit;

namespace Configurator.Tests
{
    public class FirmwareScreenTests
    {
        /// <summary>
        /// Path of the popup's text object, where each outcome message is read.
        /// </summary>
        private const string Popup = "INFO_POPUP/Text";

        /// <summary>Reads the device info, then confirms a password: by default the service password the device's ids give.</summary>
        private static void Unlock(Session s, string password = null)
        {
            s.Do("click Get_info");
            Assert.True(s.Until(() => s.Text("ID_3") != ""));
            // The default password is the sum of the top bytes of the three ids, added as uint.
            // With the ids the Get_info test expects, 439041101 >> 24 = 26, 725372254 >> 24 = 43
            // and 1011703407 >> 24 = 60, so the password is 129.
            password ??= new[] { "ID_1", "ID_2", "ID_3" }.Select(id => uint.Parse(s.Text(id)) >> 24).Aggregate((a, b) => a + b).ToString();
            s.Do("type Password " + password);
            s.Do("click Confirm");
            // The short wait lets the confirmation be handled before the caller types into the
            // fields.
            s.Do("wait 0.1");
        }

        [Fact]
        public void Loader_connects_by_itself_and_its_label_tells_the_state()
        {
            using var s = new Session();
            // With the device stopped, the loader's own connect attempts fail. After 1.5 s the
            // label still shows no connection and the info buttons stay hidden.
            s.Device.Stop();
            s.Do("click Firmware");
            s.Do("wait 1.5");
            Assert.Equal("Нет соединения", s.Text("Connect_state"));
            Assert.False(s.Shown("Get_info"));

            // Only restarting the device, with no click, must bring the connected label and all
            // three buttons.
            s.Device.Start();
            Assert.True(s.Until(() => s.Text("Connect_state") == "Соединение установлено"));
            Assert.True(s.Shown("Get_info") && s.Shown("Write_info") && s.Shown("Send_firmware"));
        }

        [Fact]
        public void A_device_that_never_answers_is_told_as_a_failed_read()
        {
            using var s = new Session();
            s.ReplaceDevice();
            // ReplaceDevice puts in a device that never answers, so the read can only end in the
            // read-error popup.
            s.OpenFirmware();
            s.Do("click Get_info");

            Assert.True(s.Until(() => s.Text(Popup) == "Ошибка чтения конфигурации", 180, 0));
        }

        [Fact]
        public void Get_info_fills_the_fields_and_tells_it()
        {
            using var s = new Session();
            s.OpenFirmware();
            s.Do("click Get_info");

            Assert.True(s.Until(() => s.Text(Popup) == "Конфигурация считана успешно"));
            Assert.Equal("GW-STUB", s.Text("Device_Name").TrimEnd());
            Assert.Equal("2.0.94.16.32.48", s.Text("MAC"));
            Assert.Equal("1.2.0.0", s.Text("REV_APP"));
            Assert.Equal("1.0.0.3", s.Text("REV_BOOT"));
            Assert.Equal(new[] { "439041101", "725372254", "1011703407" }, new[] { s.Text("ID_1"), s.Text("ID_2"), s.Text("ID_3") });
        }

        [Fact]
        public void Only_the_service_password_unlocks_the_fields()
        {
            using var s = new Session();
            s.OpenFirmware();
            // A wrong password leaves the fields locked, so typing into them is refused.
            Unlock(s, "1");
            Assert.StartsWith("refused", s.Do("type Device_Name X"));

            Unlock(s);
            // An empty reply from Do means the typing was accepted.
            Assert.Equal("", s.Do("type Device_Name X"));
            Assert.True(s.Get<InputField>("MAC").interactable);
        }

        [Fact]
        public void Write_info_stores_the_edited_record_and_reading_again_shows_it()
        {
            using var s = new Session();
            s.OpenFirmware();
            Unlock(s);
            s.Do("type Device_Name BOX-7");
            s.Do("type MAC 2.0.94.16.32.49");
            s.Do("type REV_APP 1.3.0.0");
            s.Do("type REV_BOOT 1.0.0.4");
            s.Do("click Write_info");

            Assert.True(s.Until(() => s.Text(Popup) == "Конфигурация записана успешно"));
            // The record is checked on the device byte by byte: the name in the 20 bytes from 44,
            // the last MAC octet at 32, and REV_APP then REV_BOOT as four bytes each from 36.
            Assert.Equal("BOX-7", Encoding.ASCII.GetString(s.Device.Info, 44, 20).TrimEnd());
            Assert.Equal(49, s.Device.Info[32]);
            Assert.Equal(new byte[] { 1, 3, 0, 0, 1, 0, 0, 4 }, s.Device.Info.Skip(36).Take(8));

            // A second read must show the edited values in the fields.
            s.Do("click Get_info");
            Assert.True(s.Until(() => s.Text(Popup) == "Конфигурация считана успешно"));
            Assert.Equal(new[] { "BOX-7", "2.0.94.16.32.49", "1.3.0.0", "1.0.0.4" }, new[] { s.Text("Device_Name").TrimEnd(), s.Text("MAC"), s.Text("REV_APP"), s.Text("REV_BOOT") });
        }

        [Fact]
        public void Write_info_before_a_read_or_with_an_overlong_name_is_told_as_failed_and_the_loader_goes_on()
        {
            using var s = new Session();
            s.OpenFirmware();
            // Writing before any read fails with the write-error popup.
            s.Do("click Write_info");
            Assert.True(s.Until(() => s.Text(Popup) == "Ошибка записи конфигурации"));

            Unlock(s);
            // 21 characters is one more than the 20-byte name field holds. The failed write must
            // leave the stored name unchanged.
            s.Do("type Device_Name " + new string('X', 21));
            s.Do("click Write_info");
            Assert.True(s.Until(() => s.Text(Popup) == "Ошибка записи конфигурации"));
            Assert.Equal("GW-STUB", Encoding.ASCII.GetString(s.Device.Info, 44, 20).TrimEnd());
        }

        [Fact]
        public void Send_firmware_uploads_the_file_block_by_block_with_the_progress_bar()
        {
            using var s = new Session();
            // The 600 bytes follow a varying pattern, so a misplaced or repeated block would not
            // match.
            byte[] file = Enumerable.Range(0, 600).Select(i => (byte)(i * 7 % 251)).ToArray();
            Directory.CreateDirectory(Path.Combine(s.Folder, "FW"));
            File.WriteAllBytes(Path.Combine(s.Folder, "FW", "GW_FW.bin"), file);
            s.OpenFirmware();
            s.Do("click Send_firmware");

            // The slider may be hidden again once the upload ends, so the test keeps the highest
            // value seen while it shows.
            float progress = 0;
            Assert.True(s.Until(() =>
            {
                if (s.Shown("Progress")) progress = Math.Max(progress, s.Get<Slider>("Progress").value);
                return s.Text(Popup) == "Прошивка успешно записана, перезагрузите устройство";
            }));
            Assert.True(progress > 0);
            // 600 bytes fill two 256-byte blocks and 88 bytes of a third, so the device holds 768
            // bytes. Only the first 600 are compared, so the tail of the last block is not
            // checked.
            Assert.Equal(3 * 256, s.Device.Firmware.Count);
            Assert.Equal(file, s.Device.Firmware.Take(600));
        }

        [Fact]
        public void Send_firmware_without_the_file_tells_it_is_missing()
        {
            using var s = new Session();
            s.OpenFirmware();
            s.Do("click Send_firmware");

            Assert.True(s.Until(() => s.Text(Popup) == "Не найден файл прошивки"));
            // Without the file, no block reaches the device.
            Assert.Empty(s.Device.Firmware);
        }

        [Fact]
        public void Close_brings_the_main_screen_back_ready_to_connect()
        {
            using var s = new Session();
            s.OpenFirmware();
            s.Do("click Close");

            // The screen swap happens at the end of a frame, so Find returns null until the main
            // screen is built. The firmware screen's Connect_state is gone along with the old
            // screen.
            Assert.True(s.Until(() => Commands.Find("Label_State")?.GetComponent<Text>().text == "Нет соединения"));
            Assert.Null(Commands.Find("Connect_state"));
            // The rebuilt main screen must still connect.
            s.Connect();
            Assert.Equal("Подключено", s.Text("Label_State"));
        }
    }
}
