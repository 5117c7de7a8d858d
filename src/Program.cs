using System.Windows.Forms;

namespace config_tools
{
    public static class Program
    {
        public static Form main_window()
        {
            var window = new Form { AutoSize = true };
            window.Controls.Add(new UserControl_PTR_MODBUS_Config());
            return window;
        }

        [System.STAThread]
        static void Main()
        {
            Application.Run(main_window());
        }
    }
}
