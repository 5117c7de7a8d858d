using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ptr_device;
using Xunit;

namespace config_tools.Tests
{
    // Each test opens the program's main window against a fresh PTR device stand-in on 127.0.0.1.
    public class UserControl_PTR_MODBUS_Config_Tests : IDisposable
    {
        readonly PTR_Device device = new PTR_Device(0);
        Form window;

        public UserControl_PTR_MODBUS_Config_Tests()
        {
            device.start();
        }

        public void Dispose()
        {
            window?.Dispose();
        }

        void open_window(string culture = "en-US")
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            window = Program.main_window();
            window.Show();
            field("textBox_ip").Text = "127.0.0.1";
            field("textBox_port").Text = device.port.ToString();
        }

        Control field(string name) => window.Controls.Find(name, true)[0];

        static int closed_port()
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            return ((IPEndPoint)closed.LocalEndpoint).Port;
        }

        uint register32(int address) => (uint)device.registers[address] << 16 | device.registers[address + 1];

        // presses a button, answers each message box that it opens and returns their captions
        List<string> press(string button, DialogResult answer = DialogResult.OK)
        {
            var captions = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 20 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != window && f.DialogResult == DialogResult.None).ToList())
                {
                    captions.Add(box.Text);
                    box.DialogResult = answer;
                }
            };
            timer.Start();
            ((Button)field(button)).PerformClick();
            timer.Stop();
            return captions;
        }

        [Fact]
        public void read_info_fills_every_field_from_the_device()
        {
            open_window();
            Assert.Empty(press("button_read_config"));
            Assert.Equal("PN:PTR-100-G", field("label_pn").Text);
            Assert.Equal("SN:SN20261210", field("label_sn").Text);
            Assert.Equal("FW_VER:1.02.03", field("label_fw_ver").Text);
            Assert.Equal("14.70 psi", field("label_PSI").Text);
            Assert.Equal("-14.70", field("textBox_4ma").Text);
            Assert.Equal("300.00", field("textBox_20ma").Text);
            Assert.Equal("0.00", field("textBox_tare").Text);
            Assert.Equal("502", field("textBox_port_new").Text);
            Assert.Equal("127.0.0.1", field("textBox_ip_new").Text);
            Assert.Equal("127.0.0.254", field("textBox_gateway").Text);
            Assert.Equal("255.0.0.0", field("textBox_net_mask").Text);
        }

        [Fact]
        public void ip_modify_unlocks_then_writes_each_address()
        {
            open_window();
            field("textBox_ip_new").Text = "127.0.0.2";
            field("textBox_gateway").Text = "127.0.0.3";
            field("textBox_net_mask").Text = "255.255.255.0";
            Assert.Equal(new[] { "IP Modify" }, press("button_modify_ip"));
            Assert.Equal(new[] { "GateWay Modify" }, press("button_modify_gateway"));
            Assert.Equal(new[] { "SubNet Mask Modify" }, press("button_modify_netmask"));
            Assert.Equal(22354, device.registers[3999]);
            Assert.Equal(new ushort[] { 0, 48, 244, 31182 }, device.registers.Skip(3288).Take(4));
            Assert.Equal(0x7F000002u, register32(3096));
            Assert.Equal(0x7F000003u, register32(3098));
            Assert.Equal(0xFFFFFF00u, register32(3100));

            // an address that parses but is short fails without keeping this device's connection for later presses
            field("textBox_ip_new").Text = "127.1";
            Assert.Equal(new[] { "IP Modify" }, press("button_modify_ip"));
            field("textBox_port").Text = closed_port().ToString();
            Assert.Single(press("button_read_config"));
            Assert.Equal("PN:", field("label_pn").Text);
        }

        [Fact]
        public void values_that_do_not_parse_write_nothing()
        {
            open_window();
            field("textBox_ip_new").Text = "not an address";
            field("textBox_port_new").Text = "70000";
            field("textBox_4ma").Text = "low";
            Assert.Equal(new[] { "IP Modify" }, press("button_modify_ip"));
            Assert.Equal(new[] { "Port Modify" }, press("button_modify_port"));
            Assert.Equal(new[] { "LRV Modify" }, press("button_modify_LR"));
            Assert.Equal(0, device.registers[3999]);
        }

        [Fact]
        public void port_modify_writes_the_port()
        {
            open_window();
            field("textBox_port_new").Text = "5020";
            Assert.Equal(new[] { "Port Modify" }, press("button_modify_port"));
            Assert.Equal(5020, device.registers[3102]);
        }

        [Fact]
        public void lrv_and_urv_modify_write_floats()
        {
            open_window();
            field("textBox_4ma").Text = "1.5";
            field("textBox_20ma").Text = "250.25";
            Assert.Equal(new[] { "LRV Modify" }, press("button_modify_LR"));
            Assert.Equal(new[] { "URV Modify" }, press("button_modify_HR"));
            Assert.Equal(1.5f, device.read_float(504));
            Assert.Equal(250.25f, device.read_float(506));
        }

        [Fact]
        public void tare_shows_the_new_tare_offset()
        {
            open_window();
            Assert.Equal(new[] { "Tare" }, press("button_tare"));
            Assert.Equal(1, device.registers[500]);
            Assert.Equal("14.70", field("textBox_tare").Text);

            // a tare offset that cannot be read is reported, not shown as 0.00
            field("textBox_port").Text = closed_port().ToString();
            Assert.Equal(2, press("button_tare").Count);
            Assert.Equal("14.70", field("textBox_tare").Text);
        }

        [Fact]
        public void reset_default_restores_factory_values_only_after_ok()
        {
            open_window();
            device.registers[3102] = 1234;
            Assert.Equal(new[] { "Reset Config Default" }, press("button_reset_config", DialogResult.Cancel));
            Assert.Equal(1234, device.registers[3102]);
            Assert.Equal(0, device.registers[3999]);

            Assert.Equal(new[] { "Reset Config Default", "Reset Config Default" }, press("button_reset_config"));
            Assert.Equal(502, device.registers[3102]);
            Assert.Equal("502", field("textBox_port_new").Text);
        }

        [Fact]
        public void reboot_writes_1_to_3300_after_ok()
        {
            open_window();
            Assert.Equal(new[] { "Reboot", "Restart" }, press("button_restart"));
            Assert.Equal(1, device.registers[3300]);
        }

        [Fact]
        public void a_failed_connect_or_read_shows_one_message_and_clears_the_fields()
        {
            // a device that takes the connection but never answers: every read fails
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            string silent_port = ((IPEndPoint)silent.LocalEndpoint).Port.ToString();
            open_window();
            foreach (string[] target in new[] { new[] { "127.0.0.1", closed_port().ToString() }, new[] { "not an address", closed_port().ToString() }, new[] { "127.0.0.1", silent_port } })
            {
                field("textBox_ip").Text = target[0];
                field("textBox_port").Text = target[1];
                field("textBox_4ma").Text = "1";
                field("label_pn").Text = "PN:X";
                Assert.Single(press("button_read_config"));
                Assert.Equal("", field("textBox_4ma").Text);
                Assert.Equal("PN:", field("label_pn").Text);
            }
            silent.Stop();

            // the failed read left no connection open: the next read reaches the device in the fields
            field("textBox_port").Text = device.port.ToString();
            Assert.Empty(press("button_read_config"));
            Assert.Equal("PN:PTR-100-G", field("label_pn").Text);
        }

        [Fact]
        public void messages_follow_the_ui_language()
        {
            open_window("zh-CN");
            Assert.Equal(new[] { "重启" }, press("button_restart", DialogResult.Cancel));
            Assert.Equal(0, device.registers[3300]);

            MethodInfo modbus_error_language = typeof(UserControl_PTR_MODBUS_Config).GetMethod("modbus_error_language", BindingFlags.NonPublic | BindingFlags.Instance);
            string[] chinese = { "⾮法功能", "⾮法数据地址", "⾮法数据值", "从站设备故障", "确认" };
            string[] english = { "illegal function code", "illegal data address", "illegal data value", "slave device fault", "acknowledge" };
            Assert.Equal(english, chinese.Select(name => modbus_error_language.Invoke(window.Controls[0], new object[] { 1u, name })));
            Assert.Equal(chinese, chinese.Select(name => modbus_error_language.Invoke(window.Controls[0], new object[] { 0u, name })));
        }
    }
}
