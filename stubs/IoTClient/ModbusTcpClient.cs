// Stand-in for the IoTClient package, which no registry here serves: only the members that
// UserControl_PTR_MODBUS_Config calls, speaking real Modbus TCP over a socket.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace IoTClient.Clients.Modbus
{
    public class Result
    {
        public bool IsSucceed { get; set; } = true;
        public string Err { get; set; }
        public string Requst { get; set; }
        public string Response { get; set; }
    }

    public class Result<T> : Result
    {
        public T Value { get; set; }
    }

    public class ModbusTcpClient
    {
        // the names of Modbus exceptions 1 to 5, as the control looks for them
        static readonly string[] exception_names = { "⾮法功能", "⾮法数据地址", "⾮法数据值", "从站设备故障", "确认" };

        readonly string ip;
        readonly int port;
        readonly int timeout;
        TcpClient tcp;
        ushort transaction_id;

        public ModbusTcpClient(string ip, int port, int timeout)
        {
            this.ip = ip;
            this.port = port;
            this.timeout = timeout;
        }

        public Result Open()
        {
            var result = new Result();
            try
            {
                tcp = new TcpClient { ReceiveTimeout = timeout, SendTimeout = timeout };
                if (!tcp.ConnectAsync(ip, port).Wait(timeout))
                {
                    throw new TimeoutException("no connection within " + timeout + " ms");
                }
            }
            catch (Exception err)
            {
                Close();
                result.IsSucceed = false;
                result.Err = err.GetBaseException().Message;
            }
            return result;
        }

        public void Close()
        {
            tcp?.Close();
            tcp = null;
        }

        public Result Write(string address, short value, byte stationNumber) => write(address, BitConverter.GetBytes(value), stationNumber);
        public Result Write(string address, ushort value, byte stationNumber) => write(address, BitConverter.GetBytes(value), stationNumber);
        public Result Write(string address, uint value, byte stationNumber) => write(address, BitConverter.GetBytes(value), stationNumber);
        public Result Write(string address, ulong value, byte stationNumber) => write(address, BitConverter.GetBytes(value), stationNumber);
        public Result Write(string address, float value, byte stationNumber) => write(address, BitConverter.GetBytes(value), stationNumber);

        public Result<string> ReadString(string address, byte stationNumber, byte functionCode, Encoding encoding, ushort readLength)
            => read(address, stationNumber, functionCode, (readLength + 1) / 2,
                data => (encoding ?? Encoding.ASCII).GetString(data, 0, readLength).TrimEnd('\0'));

        public Result<float> ReadFloat(string address, byte stationNumber, byte functionCode)
            => read(address, stationNumber, functionCode, 2, data => BitConverter.ToSingle(swap(data), 0));

        public Result<ushort> ReadUInt16(string address, byte stationNumber, byte functionCode)
            => read(address, stationNumber, functionCode, 1, data => BitConverter.ToUInt16(swap(data), 0));

        public Result<uint> ReadUInt32(string address, byte stationNumber, byte functionCode)
            => read(address, stationNumber, functionCode, 2, data => BitConverter.ToUInt32(swap(data), 0));

        // Modbus sends the high word first and each register high byte first
        static byte[] swap(byte[] bytes) => BitConverter.IsLittleEndian ? bytes.Reverse().ToArray() : bytes;

        static byte[] pdu_head(byte function_code, string address, int register_count)
        {
            ushort addr = ushort.Parse(address);
            return new byte[] { function_code, (byte)(addr >> 8), (byte)addr, (byte)(register_count >> 8), (byte)register_count };
        }

        Result write(string address, byte[] value, byte station_number)
        {
            byte[] data = swap(value);
            byte[] pdu = pdu_head(16, address, data.Length / 2).Concat(new[] { (byte)data.Length }).Concat(data).ToArray();
            return request(station_number, pdu);
        }

        Result<T> read<T>(string address, byte station_number, byte function_code, int register_count, Func<byte[], T> decode)
        {
            var answer = request(station_number, pdu_head(function_code, address, register_count));
            var result = new Result<T> { IsSucceed = answer.IsSucceed, Err = answer.Err, Requst = answer.Requst, Response = answer.Response };
            if (result.IsSucceed)
            {
                // the answer: function code, byte count, data
                result.Value = decode(answer.Value.Skip(2).ToArray());
            }
            return result;
        }

        // sends one request and returns the answer's PDU; a client that is not open connects for this call only
        Result<byte[]> request(byte station_number, byte[] pdu)
        {
            var result = new Result<byte[]>();
            bool one_call = tcp == null;
            if (one_call)
            {
                var open = Open();
                if (!open.IsSucceed)
                {
                    return new Result<byte[]> { IsSucceed = false, Err = open.Err };
                }
            }
            try
            {
                transaction_id++;
                byte[] frame = new byte[] { (byte)(transaction_id >> 8), (byte)transaction_id, 0, 0,
                    (byte)((pdu.Length + 1) >> 8), (byte)(pdu.Length + 1), station_number }.Concat(pdu).ToArray();
                result.Requst = hex(frame);
                tcp.GetStream().Write(frame, 0, frame.Length);
                var reader = new BinaryReader(tcp.GetStream());
                byte[] header = reader.ReadBytes(7);
                if (header.Length < 7)
                {
                    throw new EndOfStreamException("the device closed the connection");
                }
                byte[] answer = reader.ReadBytes((header[4] << 8 | header[5]) - 1);
                result.Response = hex(header.Concat(answer).ToArray());
                if ((answer[0] & 0x80) != 0)
                {
                    result.IsSucceed = false;
                    result.Err = answer[1] >= 1 && answer[1] <= exception_names.Length ? exception_names[answer[1] - 1] : "exception " + answer[1];
                }
                result.Value = answer;
            }
            catch (Exception err)
            {
                result.IsSucceed = false;
                result.Err = err.Message;
            }
            finally
            {
                if (one_call)
                {
                    Close();
                }
            }
            return result;
        }

        static string hex(byte[] bytes) => BitConverter.ToString(bytes).Replace('-', ' ');
    }
}
