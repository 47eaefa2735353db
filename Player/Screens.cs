// The start: builds the two screens in code, with the objects the scripts find by field, name or
// child index, as the scenes did in the engine.
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Player
{
    /// <summary>
    /// Builders registered with SceneManager create each screen's objects, then set the scripts'
    /// public fields and button listeners by hand, as a scene file would.
    /// </summary>
    public static class Screens
    {
        /// <summary>The root object of the screen built last: typed paths start from it.</summary>
        public static GameObject Root { get; private set; }

        /// <summary>
        /// Only registers the builders; nothing exists until SceneManager.LoadScene runs one. The
        /// loader address is captured in the lambda and reaches Firmware_Loader.IP each time the
        /// Firmware screen is built.
        /// </summary>
        public static void Register(string loaderAddress)
        {
            SceneManager.Register("Main", BuildMain);
            SceneManager.Register("Firmware", () => BuildFirmware(loaderAddress));
        }

        private static void BuildMain()
        {
            // Each build replaces Root, so after a screen switch Find and show work on the new
            // screen only.
            Root = new GameObject("Main");
            Transform screen = Root.transform;
            // All scripts share one Controller object, which show never prints because it has no
            // Text, field, dropdown, slider or button.
            GameObject controller = Node("Controller", screen);
            var tcp = controller.AddComponent<TCP_Control>();
            var ui = controller.AddComponent<Interface_Control>();
            var settings = controller.AddComponent<Settings_Control>();
            var table = controller.AddComponent<ScrollView_Control>();
            var export = controller.AddComponent<Export_Configuration>();
            var import = controller.AddComponent<Import_Configuration>();
            var scenes = controller.AddComponent<Scene_Control>();

            tcp.Table_Control = table;
            tcp.InterFaceControl = ui;
            tcp.SettingsControl = settings;
            tcp.IP_input = Add<Text>("IP", screen);
            // Listeners are given as method names in strings, so renaming a method on TCP_Control
            // or the other scripts is not caught when compiling.
            Add<Button>("Connect", screen).AddPersistentListener(tcp, "Start_TCP");
            Add<Button>("Disconnect", screen).AddPersistentListener(tcp, "Stop_TCP");
            ui.Label_State = Add<Text>("Label_State", screen);

            settings.Table_Control = table;
            settings.TCP_Control = tcp;
            // The groups are parent objects, so fields are typed as ModBus_TCP_Group/Input_IP, and
            // an inactive group hides its fields from show and click.
            settings.ModBus_TCP_Group = Node("ModBus_TCP_Group", screen);
            Transform group = settings.ModBus_TCP_Group.transform;
            ui.InputField_IP = Field("Input_IP", group);
            ui.InputField_MASK = Field("Input_MASK", group);
            ui.InputField_GATEWAY = Field("Input_GATEWAY", group);
            ui.InputField_ID = Field("Input_ID", group);
            settings.ModBus_RTU_Group = Node("ModBus_RTU_Group", screen);
            group = settings.ModBus_RTU_Group.transform;
            // Option order fixes each index: "pick ModBus_RTU_Group/Dropdown_SPEED 1" selects
            // 9600, and index 0 is 4800.
            ui.Dropdown_SPEED = Options("Dropdown_SPEED", group, "4800", "9600", "14400", "19200", "28800", "38400", "57600", "115200");
            ui.Dropdown_PARITY = Options("Dropdown_PARITY", group, "NONE", "EVEN", "ODD");
            ui.Dropdown_STOP_BIT = Options("Dropdown_STOP_BIT", group, "1", "2");
            // The object is named Dropdown_PERIOD, and that is the name a typed path uses, not the
            // field's name.
            ui.Dropdown_PERIOD_SP = Options("Dropdown_PERIOD", group, "20", "50", "100", "250", "500", "1000", "1500", "2000", "3000");
            ui.Label_PERIOD_SP = Add<Text>("Label_PERIOD_SP", screen);

            ui.SETTINGS = settings;
            ui.Table_Control = table;
            ui.Export_Control = export;
            ui.Import_Control = import;
            ui.TCP_CONTROL = tcp;
            ui.BUTTON_SEARCH = Node("Search", screen);
            // A click on Save_settings reaches both TCP_Control.UI_CMD_SEND_INFO and
            // Interface_Control.BTN_SAVE_SETTINGS, added in that order; Save_requests below does
            // the same with the request methods.
            Button save = Add<Button>("Save_settings", screen);
            save.AddPersistentListener(tcp, "UI_CMD_SEND_INFO");
            save.AddPersistentListener(ui, "BTN_SAVE_SETTINGS");
            ui.BUTTON_SAVE_SETTINGS = save.gameObject;
            save = Add<Button>("Save_requests", screen);
            save.AddPersistentListener(tcp, "UI_CMD_SEND_REQ");
            save.AddPersistentListener(ui, "BTN_SAVE_REQUESTS");
            ui.BUTTON_SAVE_REQUESTS = save.gameObject;
            // Action returns the GameObject, not the Button, because these fields hold
            // GameObjects.
            ui.BUTTON_ADD_REQ = Action("Add", screen, ui, "BTN_ADD_REQ");
            ui.BUTTON_Export = Action("Export", screen, ui, "BTN_EXPORT_CLICK");
            ui.BUTTON_Import = Action("Import", screen, ui, "BTN_IMPORT_CLICK");
            // The extra string is passed to swipescenes as its argument and names a screen
            // registered above.
            Add<Button>("Firmware", screen).AddPersistentListener(scenes, "swipescenes", "Firmware");

            table.InterFaceControl = ui;
            // Row must be added to Table before Content, so that Row is Table's child 0 and
            // Content is its child 1.
            table.scrollview = Node("Table", screen);
            BuildRow(table);
            table.content = Node("Content", table.scrollview.transform);

            export.Table_Control = table;
            export.SETTINGS = settings;
            export.InterFaceControl = ui;
            import.Table_Control = table;
            import.SETTINGS = settings;
            import.InterFaceControl = ui;
            // Popup both returns the popup's Text and sets ui.INFO_POPUP through its out
            // parameter.
            ui.INFO_POPUP_TEXT = Popup(screen, out ui.INFO_POPUP);
        }

        /// <summary>The scroll view's child 0: the inactive row that ADD_REQ copies.</summary>
        private static void BuildRow(ScrollView_Control table)
        {
            // The row is inactive, so show skips this template and click refuses its buttons.
            GameObject row = Node("Row", table.scrollview.transform);
            row.SetActive(false);
            Transform cells = row.transform;
            // The N cell's Text is kept so that each row's Delete, Up and Down buttons receive it
            // as their argument.
            Text number = Add<Text>("Text", Node("N", cells).transform);
            Field("INPUTFIELD_ADR_REQ", Node("ADR", cells).transform);
            // FC index 0 is function 1 and index 7 is function 16.
            Options("FC", cells, "1", "2", "3", "4", "5", "6", "15", "16");
            Field("INPUTFIELD_ADR_FR", Node("ADR_FR", cells).transform);
            Field("INPUTFIELD_COUNT_REG", Node("COUNT_REG", cells).transform);
            Options("COUNT_ATTEMPT", cells, "1", "2", "3", "4", "5");
            Options("TIMEOUT", cells, "50", "100", "250", "500", "1000", "2000", "3000", "5000");
            Options("ACTION_CONNECT", cells, "SAVE", "DELETE", "DEFAULT");
            // Both N and STATE hold a child named Text, so paths must go through the cell name,
            // such as N/Text.
            Add<Text>("Text", Node("STATE", cells).transform);
            // ADR_MEM holds a Text, not an InputField, so type writes it through the Text branch
            // and show prints it without brackets.
            Add<Text>("INPUTFIELD_ADR_MEM", Node("ADR_MEM", cells).transform);
            // REGS starts with no options and no RawImage, so show prints an empty value for it
            // and never marks it red.
            Add<Dropdown>("REGS", cells);
            Add<Button>("Delete", cells).AddPersistentListener(table, "onClick_Delete_REQ", number);
            Add<Button>("Up", cells).AddPersistentListener(table, "onClick_Up_REQ", number);
            Add<Button>("Down", cells).AddPersistentListener(table, "onClick_Down_REQ", number);
        }

        private static void BuildFirmware(string loaderAddress)
        {
            Root = new GameObject("Firmware");
            Transform screen = Root.transform;
            GameObject controller = Node("Controller", screen);
            var loader = controller.AddComponent<Firmware_Loader>();
            var ui = controller.AddComponent<Firmware_InterfaceControl>();
            var scenes = controller.AddComponent<Scene_Control>();

            loader.IP = loaderAddress;
            loader.firmwareControl = ui;
            ui.firmwareLoader = loader;
            ui.Connect_state = Add<Text>("Connect_state", screen);
            ui.Btn_GET_INFO = Add<Button>("Get_info", screen);
            ui.Btn_GET_INFO.AddPersistentListener(loader, "UI_CMD_GET_INFO");
            ui.Btn_SET_INFO = Add<Button>("Write_info", screen);
            ui.Btn_SET_INFO.AddPersistentListener(loader, "UI_CMD_SEND_INFO");
            ui.Btn_SEND_APP = Add<Button>("Send_firmware", screen);
            ui.Btn_SEND_APP.AddPersistentListener(loader, "UI_CMD_SEND_APP");
            // Show prints the slider's value followed by a percent sign.
            ui.Slider_load_fw = Add<Slider>("Progress", screen);
            // These fields come from Add, not Field, so they carry no RawImage and show never
            // marks them red.
            ui.InputField_Device_Name = Add<InputField>("Device_Name", screen);
            ui.InputField_MAC = Add<InputField>("MAC", screen);
            ui.InputField_REV_APP = Add<InputField>("REV_APP", screen);
            ui.InputField_REV_BOOT = Add<InputField>("REV_BOOT", screen);
            ui.ID_1 = Add<Text>("ID_1", screen);
            ui.ID_2 = Add<Text>("ID_2", screen);
            ui.ID_3 = Add<Text>("ID_3", screen);
            ui.InputField_PW = Add<InputField>("Password", screen);
            ui.Btn_Confirm = Add<Button>("Confirm", screen);
            ui.Btn_Confirm.AddPersistentListener(ui, "Check_PW");
            ui.Btn_Close = Add<Button>("Close", screen);
            // Close has two listeners: Firmware_Loader.Stop is added before the switch to Main.
            ui.Btn_Close.AddPersistentListener(loader, "Stop");
            ui.Btn_Close.AddPersistentListener(scenes, "swipescenes", "Main");
            ui.INFO_POPUP_TEXT = Popup(screen, out ui.INFO_POPUP);
        }

        private static GameObject Node(string name, Transform parent)
        {
            var node = new GameObject(name);
            // The GameObject constructor lists every new object as a scene root. SetParent takes
            // it off that list and appends it to the parent's children, so build order sets the
            // child indexes.
            node.transform.SetParent(parent, true);
            return node;
        }

        private static T Add<T>(string name, Transform parent) where T : Component
        {
            return Node(name, parent).AddComponent<T>();
        }

        private static GameObject Action(string name, Transform parent, Object target, string method)
        {
            Button button = Add<Button>(name, parent);
            button.AddPersistentListener(target, method);
            return button.gameObject;
        }

        private static InputField Field(string name, Transform parent)
        {
            InputField field = Add<InputField>(name, parent);
            // The RawImage carries the colour that show reports as red.
            field.gameObject.AddComponent<RawImage>();
            return field;
        }

        private static Dropdown Options(string name, Transform parent, params string[] options)
        {
            Dropdown dropdown = Add<Dropdown>(name, parent);
            dropdown.gameObject.AddComponent<RawImage>();
            foreach (string option in options)
            {
                dropdown.options.Add(new Dropdown.OptionData(option));
            }
            return dropdown;
        }

        private static Text Popup(Transform parent, out GameObject popup)
        {
            popup = Node("INFO_POPUP", parent);
            // The popup starts inactive and stays out of show until something activates it; its
            // text is at INFO_POPUP/Text.
            popup.SetActive(false);
            return Add<Text>("Text", popup.transform);
        }
    }
}
