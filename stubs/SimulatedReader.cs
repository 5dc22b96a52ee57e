// Stand-in for an RFID reader on a serial line (no real serial port can be opened here): an
// in-process ICommunicationInterface that answers the reader's AT commands, takes a dMON firmware
// upload and speaks the boot-loader protocol of an SMD module, keeping its registers, scan mode,
// flash and received firmware as real state. Answers arrive on a thread of its own.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DeviceInterfaces.Core.CommunicationInterfaces;
using DeviceInterfaces.RfidReader;

namespace Stubs
{
    public class SimulatedReader : ICommunicationInterface
    {
        private const byte FrameStartStop = 0x55;
        private const byte UploadStart = 0x18;
        private const byte UploadEnd = 0x0D;
        private const byte UploadRestart = 0x00;

        /// <summary>
        /// Registers that are written only with their password.
        /// </summary>
        private static readonly Dictionary<byte, string> Passwords = new Dictionary<byte, string>
        {
            { 0, "iamreallysure" },
            { 210, "dontincludeitintag2image" }
        };

        private readonly object stateLock = new object();
        private readonly BlockingCollection<byte[]> outgoing = new BlockingCollection<byte[]>();
        private readonly List<byte> input = new List<byte>();
        private readonly byte[] pageBuffer = new byte[256];
        private readonly List<byte> flash = new List<byte>();
        private readonly List<byte> upload = new List<byte>();
        private readonly bool isSmdModule;
        private bool isOpen = true;
        private bool unlocked;
        private int uploadSize = -1;

        public SimulatedReader(string identifier = "COM7", string name = "GALNEREL GmbH RFID Reader", bool isSmdModule = false, bool inBootLoader = false)
        {
            Identifier = identifier;
            Name = name;
            this.isSmdModule = isSmdModule;
            InBootLoader = inBootLoader;
            new Thread(() =>
            {
                foreach (var chunk in outgoing.GetConsumingEnumerable())
                    DataReceived?.Invoke(this, new DataReceivedEventArgs(chunk));
            }) { IsBackground = true }.Start();
        }

        public string Name { get; set; }
        public string SerialNumber { get; set; } = "12345678";
        public string FirmwareVersion { get; set; } = "1.20";
        public string FirmwareBuild { get; set; } = "42";
        public byte[] Registers { get; } = new byte[256];
        public string ScanMode { get; private set; } = "ON";
        public int Reboots { get; private set; }
        public bool InBootLoader { get; private set; }

        /// <summary>
        /// The largest piece in which an answer arrives, as a serial port may split it.
        /// </summary>
        public int PieceSize { get; set; } = int.MaxValue;

        /// <summary>
        /// Asks for the first firmware packet with a Restart instead of a Start.
        /// </summary>
        public bool FirstRequestIsRestart { get; set; }

        /// <summary>
        /// The firmware of the last complete dMON upload.
        /// </summary>
        public byte[] ReceivedFirmware { get; private set; }

        /// <summary>
        /// The SMD module's flash, as written page by page.
        /// </summary>
        public byte[] Flash { get { lock (stateLock) return flash.ToArray(); } }

        public string Identifier { get; }
        public bool IsBusy => false;
        public bool IsFaulted => false;
        public bool IsOpen => isOpen;

        public event EventHandler<DataReceivedEventArgs> DataReceived;
        public event EventHandler<InterfaceFaultedEventArgs> InterfaceFaulted { add { } remove { } }
        public event PropertyChangedEventHandler PropertyChanged;

        public Task<OpenOperationResult> OpenInterfaceAsync()
        {
            SetOpen(true);
            return Task.FromResult(new OpenOperationResult(true));
        }

        public Task<CloseOperationResult> CloseInterfaceAsync()
        {
            SetOpen(false);
            return Task.FromResult(new CloseOperationResult(true));
        }

        public void Dispose()
        {
            SetOpen(false);
            outgoing.CompleteAdding();
        }

        public Task<bool> WriteDataAsync(byte[] data)
        {
            if (!isOpen || data == null)
                return Task.FromResult(false);

            lock (stateLock)
            {
                input.AddRange(data);
                if (InBootLoader)
                    HandleBootLoaderFrames();
                else if (uploadSize >= 0)
                    HandleUploadPackets();
                else
                    HandleCommandLines();
            }
            return Task.FromResult(true);
        }

        private void SetOpen(bool open)
        {
            isOpen = open;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOpen)));
        }

        private void Send(params byte[] data)
        {
            for (var offset = 0; offset < data.Length; offset += PieceSize)
                outgoing.Add(data.Skip(offset).Take(PieceSize).ToArray());
        }

        private void SendLines(params string[] lines) => Send(Encoding.ASCII.GetBytes(string.Concat(lines.Select(l => l + "\r\n"))));

        private void HandleCommandLines()
        {
            int end;
            while (uploadSize < 0 && !InBootLoader && (end = input.IndexOf((byte)'\r')) >= 0)
            {
                var line = Encoding.ASCII.GetString(input.ToArray(), 0, end).Trim('\n');
                input.RemoveRange(0, end + 1);
                if (line.Length > 0)
                    Answer(line);
            }
        }

        private void Answer(string command)
        {
            Match match;
            if (command == "ATI")
                SendLines(Name, "S/N " + SerialNumber, "FW " + FirmwareVersion, "Build " + FirmwareBuild, "OK");
            else if ((match = Regex.Match(command, @"^AT\+Config,(\d+)\?$")).Success && byte.TryParse(match.Groups[1].Value, out var index))
                SendLines(string.Format(CultureInfo.InvariantCulture, "+CONFIG {0}:{1:X2}", index, Registers[index]), "OK");
            else if ((match = Regex.Match(command, @"^AT\+Config,(\d+)=([0-9A-Fa-f]{2})(?:,(.*))?$")).Success && byte.TryParse(match.Groups[1].Value, out index))
            {
                if (Passwords.TryGetValue(index, out var password) && match.Groups[3].Value != password)
                {
                    SendLines("ERROR=\"wrong password\"");
                    return;
                }
                Registers[index] = Convert.ToByte(match.Groups[2].Value, 16);
                SendLines("OK");
            }
            else if (command == "AT+SCAN?")
                SendLines("+SCAN=" + ScanMode, "OK");
            else if (command.StartsWith("AT+SCAN=", StringComparison.Ordinal))
            {
                ScanMode = command.Substring("AT+SCAN=".Length);
                SendLines("OK");
            }
            else if (Regex.IsMatch(command, @"^ATZ\d+$"))
            {
                Reboots++;
                SendLines("OK");
            }
            else if ((match = Regex.Match(command, @"^AT\+flash-update!(\d+)$")).Success)
            {
                if (isSmdModule)
                {
                    // The module restarts into its boot loader and answers nothing more in AT mode.
                    InBootLoader = true;
                    unlocked = false;
                    input.Clear();
                    return;
                }
                uploadSize = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                upload.Clear();
                Send(FirstRequestIsRestart ? UploadRestart : UploadStart);
            }
            else
                SendLines("ERROR=unknown command");
        }

        /// <summary>
        /// A packet is 0x18, two 4b5b codes per byte (low nibble first, the nibble's position in
        /// the top three bits) and 0x0D.
        /// </summary>
        private void HandleUploadPackets()
        {
            while (uploadSize >= 0)
            {
                var start = input.IndexOf(UploadStart);
                if (start < 0)
                {
                    input.Clear();
                    return;
                }
                var end = input.IndexOf(UploadEnd, start + 1);
                if (end < 0)
                    return;

                var codes = input.GetRange(start + 1, end - start - 1);
                input.RemoveRange(0, end + 1);
                for (var i = 0; i + 1 < codes.Count; i += 2)
                {
                    var low = EncodingService.Decode4b5b((byte)(codes[i] & 0x1F));
                    var high = EncodingService.Decode4b5b((byte)(codes[i + 1] & 0x1F));
                    if (low > 0x0F || high > 0x0F || codes[i] >> 5 != i % 8 || codes[i + 1] >> 5 != (i + 1) % 8)
                    {
                        Send(0x04);
                        uploadSize = -1;
                        return;
                    }
                    upload.Add((byte)(low | (high << 4)));
                }

                if (upload.Count >= uploadSize)
                {
                    ReceivedFirmware = upload.ToArray();
                    uploadSize = -1;
                    Send(UploadEnd);
                }
                else
                    Send(UploadEnd, UploadStart);
            }
        }

        private void HandleBootLoaderFrames()
        {
            while (input.Count >= 5)
            {
                if (input[0] != FrameStartStop || input[4] != FrameStartStop || (input[1] ^ input[2]) != input[3])
                {
                    input.RemoveAt(0);
                    continue;
                }
                var length = input[2];
                if (input.Count < 5 + length)
                    return;

                var id = input[1];
                var payload = input.GetRange(5, length).ToArray();
                input.RemoveRange(0, 5 + length);
                HandleBootLoaderCommand(id, payload);
            }
        }

        private void HandleBootLoaderCommand(byte id, byte[] payload)
        {
            switch (id)
            {
                case 0xAA:
                    unlocked = true;
                    SendFrame(id, 0x55);
                    break;
                case 0x05:
                    var written = unlocked && payload.Length >= 2 && payload[0] + payload[1] <= 256 && payload.Length == 2 + payload[1] ? payload[1] : (byte)0;
                    if (written > 0)
                        Array.Copy(payload, 2, pageBuffer, payload[0], written);
                    SendFrame(id, written);
                    break;
                case 0x04:
                    SendFrame(id, unlocked && payload.Length == 2 && payload[0] + payload[1] <= 256 ? pageBuffer.Skip(payload[0]).Take(payload[1]).ToArray() : new byte[0]);
                    break;
                case 0x06:
                    var address = payload.Length == 4 ? (int)BitConverter.ToUInt32(payload, 0) - 0x8000 : -1;
                    if (!unlocked || address < 0)
                    {
                        SendFrame(id, 0x00);
                        break;
                    }
                    while (flash.Count < address + pageBuffer.Length)
                        flash.Add(0xFF);
                    for (var i = 0; i < pageBuffer.Length; i++)
                        flash[address + i] = pageBuffer[i];
                    SendFrame(id, 0x01);
                    break;
                case 0x07:
                    InBootLoader = false;
                    input.Clear();
                    Reboots++;
                    break;
            }
        }

        private void SendFrame(byte id, params byte[] payload)
        {
            var frame = new byte[5 + payload.Length];
            frame[0] = FrameStartStop;
            frame[1] = id;
            frame[2] = (byte)payload.Length;
            frame[3] = (byte)(id ^ payload.Length);
            frame[4] = FrameStartStop;
            payload.CopyTo(frame, 5);
            Send(frame);
        }
    }
}
