// Stand-in for AMP's RCON plug-in: a BattlEye RCon client over UDP.
using System;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RCONPlugin
{
    public class BattlEyePacket
    {
        public const byte Login = 0x00, Command = 0x01, ServerMessage = 0x02;

        public byte Type { get; set; }
        public byte Sequence { get; set; }
        public string Body { get; set; }

        // 'B' 'E', CRC32 (little-endian) of what follows, 0xFF, type, payload.
        public static byte[] Build(byte type, byte[] payload)
        {
            byte[] tail = new byte[] { 0xFF, type }.Concat(payload).ToArray();
            return new byte[] { (byte)'B', (byte)'E' }.Concat(Crc32.Hash(tail)).Concat(tail).ToArray();
        }

        // Null when the data is not a well-formed BattlEye packet.
        public static BattlEyePacket Parse(byte[] data)
        {
            if (data.Length < 8 || data[0] != 'B' || data[1] != 'E' || data[6] != 0xFF || !Crc32.Hash(data.AsSpan(6)).SequenceEqual(data.AsSpan(2, 4).ToArray()))
                return null;
            return new BattlEyePacket { Type = data[7], Sequence = data.Length > 8 ? data[8] : (byte)0, Body = Encoding.UTF8.GetString(data, Math.Min(9, data.Length), Math.Max(0, data.Length - 9)) };
        }
    }

    public class BattlEyeClient
    {
        private readonly UdpClient udp = new UdpClient();
        private byte sequence;

        public BattlEyeClient(object host)
        {
        }

        public bool StartupCheck { get; private set; }

        public event EventHandler<BattlEyePacket> DataReceived;

        public async Task Connect(IPAddress address, int port, string password, CancellationToken token, string name)
        {
            udp.Connect(address, port);
            await Send(BattlEyePacket.Login, Encoding.UTF8.GetBytes(password));
            // Once logged in, this stub sends nothing unless asked to, whereas a BattlEye server
            // logs out an RCon client that sends no command packet for about 45 seconds, so a full
            // client sends an empty command packet before then.
            _ = Receive(token);
        }

        public Task SendMessage(string message)
        {
            return Send(BattlEyePacket.Command, new[] { sequence++ }.Concat(Encoding.UTF8.GetBytes(message)).ToArray());
        }

        private async Task Send(byte type, byte[] payload)
        {
            byte[] packet = BattlEyePacket.Build(type, payload);
            await udp.SendAsync(packet, packet.Length);
        }

        private async Task Receive(CancellationToken token)
        {
            try
            {
                while (true)
                {
                    var packet = BattlEyePacket.Parse((await udp.ReceiveAsync(token)).Buffer);
                    if (packet == null)
                        continue;

                    if (packet.Type == BattlEyePacket.Login)
                        StartupCheck = packet.Sequence == 1;
                    else if (packet.Type == BattlEyePacket.ServerMessage)
                        await Send(BattlEyePacket.ServerMessage, new[] { packet.Sequence });

                    // Here a split command reply is passed on one part at a time, with its 0x00,
                    // count and index bytes left at the start of Body; a full BattlEye client
                    // gathers all the parts and joins them first.
                    if (packet.Type != BattlEyePacket.Login && packet.Body.Length > 0)
                        DataReceived?.Invoke(this, packet);
                }
            }
            catch (Exception e) when (e is SocketException || e is OperationCanceledException || e is ObjectDisposedException)
            {
                // the server went away or the caller cancelled: the loop ends quietly
            }
        }
    }
}
