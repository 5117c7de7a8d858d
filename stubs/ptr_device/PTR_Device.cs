// Stand-in for the PTR pressure transmitter, which is not here: a Modbus TCP server on 127.0.0.1 only
// with 4096 holding registers, the factory values at the addresses config_tools reads, tare and reset default.
// Run: mono ptr_device.exe PORT; it prints one line per request.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ptr_device
{
    public class PTR_Device
    {
        public readonly ushort[] registers = new ushort[4096];
        public readonly TcpListener listener;

        public PTR_Device(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            reset_default();
        }

        static void Main(string[] args)
        {
            var device = new PTR_Device(int.Parse(args[0]));
            device.start();
            Console.WriteLine("PTR device stand-in on " + device.listener.LocalEndpoint);
            Thread.Sleep(Timeout.Infinite);
        }

        public int port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public float read_float(int address) => BitConverter.ToSingle(BitConverter.GetBytes((uint)registers[address] << 16 | registers[address + 1]), 0);

        void write_float(int address, float value)
        {
            uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
            registers[address] = (ushort)(bits >> 16);
            registers[address + 1] = (ushort)bits;
        }

        void write_text(int address, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text.PadRight(16, '\0'));
            for (int i = 0; i < 8; i++)
            {
                registers[address + i] = (ushort)(bytes[2 * i] << 8 | bytes[2 * i + 1]);
            }
        }

        void write_address(int address, byte[] octets)
        {
            registers[address] = (ushort)(octets[0] << 8 | octets[1]);
            registers[address + 1] = (ushort)(octets[2] << 8 | octets[3]);
        }

        void reset_default()
        {
            lock (registers)
            {
                Array.Clear(registers, 0, registers.Length);
                write_float(102, 14.7f);
                write_text(280, "PTR-100-G");
                write_text(288, "1.02.03");
                write_text(304, "SN20261210");
                write_float(504, -14.7f);
                write_float(506, 300f);
                write_address(3096, new byte[] { 127, 0, 0, 1 });
                write_address(3098, new byte[] { 127, 0, 0, 254 });
                write_address(3100, new byte[] { 255, 0, 0, 0 });
                registers[3102] = 502;
            }
        }

        void serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                var reader = new BinaryReader(stream);
                try
                {
                    byte[] header;
                    while ((header = reader.ReadBytes(7)).Length == 7)
                    {
                        byte[] pdu = reader.ReadBytes((header[4] << 8 | header[5]) - 1);
                        byte[] answer = answer_to(pdu);
                        header[4] = (byte)((answer.Length + 1) >> 8);
                        header[5] = (byte)(answer.Length + 1);
                        byte[] frame = header.Concat(answer).ToArray();
                        stream.Write(frame, 0, frame.Length);
                    }
                }
                catch (IOException)
                {
                    // the client dropped the connection
                }
            }
        }

        byte[] answer_to(byte[] pdu)
        {
            byte function = pdu[0];
            int address = pdu[1] << 8 | pdu[2];
            int count = function == 6 ? 1 : pdu[3] << 8 | pdu[4];
            if (function != 3 && function != 6 && function != 16)
            {
                return exception(function, 1);
            }
            if (address + count > registers.Length)
            {
                return exception(function, 2);
            }
            lock (registers)
            {
                if (function == 3)
                {
                    byte[] data = registers.Skip(address).Take(count).SelectMany(r => new[] { (byte)(r >> 8), (byte)r }).ToArray();
                    print(function, address, count);
                    return new[] { function, (byte)data.Length }.Concat(data).ToArray();
                }
                int first_byte = function == 6 ? 3 : 6;
                for (int i = 0; i < count; i++)
                {
                    registers[address + i] = (ushort)(pdu[first_byte + 2 * i] << 8 | pdu[first_byte + 2 * i + 1]);
                }
                print(function, address, count);
                if (address <= 500 && address + count > 500 && registers[500] == 1)
                {
                    write_float(502, read_float(102));
                }
                if (address <= 3400 && address + count > 3400 && registers[3400] == 1)
                {
                    reset_default();
                }
                return pdu.Take(5).ToArray();
            }
        }

        void print(byte function, int address, int count)
        {
            Console.WriteLine("function " + function + " address " + address + " count " + count + " values "
                + string.Join(" ", registers.Skip(address).Take(count)));
        }

        static byte[] exception(byte function, byte code)
        {
            Console.WriteLine("function " + function + ": exception " + code);
            return new[] { (byte)(function | 0x80), code };
        }
    }
}
