/*
 * Runs a trial-licence check that counts 30 days from the creation time of the folder holding the
 * running assembly. A binary file under the common application data folder keeps a list of start
 * and run times. The static Current instance is built on first use of the class. Building it
 * deletes an older file, loads or initialises the time list, appends the current UTC time, checks
 * validity and rewrites the file. GetNetworkTime separately asks an NTP server for the current
 * time and shares no state with the licence logic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace JustQuery {
    public class License {
        /// <summary>
        /// Trial length, set to 30 by the constructor and added to the first recorded time to get
        /// ExpiryDate.
        /// </summary>
        private int LicenseInDays;
        /// <summary>
        /// Time history in file order: the first entry is the trial start, and each later entry is
        /// the UTC time of one load.
        /// </summary>
        private List<DateTime> _licInfo;

        public bool IsLicenseValid { get; private set; }

        public bool IsTrialVersion { get; private set; }

        public DateTime ExpiryDate { get; private set; }
        readonly DateTime JAN01012015 = new DateTime(2015, 1, 1);

        readonly string LICFN = "cejql.sys";

        /// <summary>
        /// LoadLicInfo must run before SaveLicInfo, since it appends the current time that is then
        /// written back, so each construction adds one entry to the file.
        /// </summary>
        private License() {
            this.IsTrialVersion = true;
            this.LicenseInDays = 30;
            string oldPath = string.Format("{0}\\CE\\JQ\\vimp.sys", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            if (File.Exists(oldPath))
                try {
                    File.Delete(oldPath);
                } catch { }

            this.LoadLicInfo();
            this.SaveLicInfo();
        }

        private void LoadLicInfo() {
            string licFile = string.Format("{0}\\CE\\JQ\\{1}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), LICFN);
            if (System.IO.File.Exists(licFile)) {
                try {
                    using (var reader = new BinaryReader(new FileStream(licFile, FileMode.Open, FileAccess.Read, FileShare.Read))) {
                        // File layout is a 32-bit count followed by that many 64-bit
                        // DateTime.ToBinary values; a short or unreadable file throws, leaving
                        // _licInfo null so InitLicInfo rebuilds it.
                        int count = reader.ReadInt32();
                        var entries = new List<System.DateTime>();
                        for (int i = 0; i < count; i++)
                            entries.Add(DateTime.FromBinary(reader.ReadInt64()));
                        _licInfo = entries;
                    }
                } catch (Exception) {
                    _licInfo = null;
                }
            }

            if (_licInfo == null || _licInfo.Count() == 0) {
                this.InitLicInfo();
            }

            // For example, a start at day 0 gives an expiry at day 30, at the same time of day.
            this.ExpiryDate = _licInfo.First().AddDays(this.LicenseInDays);
            _licInfo.Add(DateTime.UtcNow);
            // Compares each entry with the one before; a backward step of more than 24 hours marks
            // the licence invalid and skips the expiry check, while a 23-hour step back is
            // tolerated.
            for (int i = 1; i < _licInfo.Count; i++) {
                var newTime = _licInfo[i];
                var ts = newTime.Subtract(_licInfo[i - 1]);
                if (ts.TotalHours < -24 * 1) {
                    this.IsLicenseValid = false;
                    return;
                }
            }
            // Still valid at the exact expiry instant, because the comparison uses <=.
            this.IsLicenseValid = DateTime.UtcNow.CompareTo(this.ExpiryDate) <= 0;
        }

        private void SaveLicInfo() {
            string licPath = string.Format(@"{0}\CE\JQ\", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            if (!Directory.Exists(licPath))
                Directory.CreateDirectory(licPath);
            string licFile = string.Format(@"{0}\{1}", licPath, this.LICFN);
            using (var writer = new BinaryWriter(new FileStream(licFile, FileMode.Create, FileAccess.Write, FileShare.None))) {
                writer.Write(_licInfo.Count);
                foreach (var entry in _licInfo)
                    writer.Write(entry.ToBinary());
            }
        }

        /// <summary>
        /// Uses the UTC creation time of the assembly's folder as the single starting entry.
        /// </summary>
        private void InitLicInfo() {
            _licInfo = new List<System.DateTime>();
            string folder = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            System.DateTime oldDate = System.IO.Directory.GetCreationTimeUtc(folder);
            _licInfo.Add(oldDate);
        }

        /// <summary>
        /// Initialised once, before the class is first used, so the file work above happens then.
        /// </summary>
        public static License Current = new License();

        public static DateTime GetNetworkTime() {
            //default Windows time server
            const string host = "time.windows.com";
            // NTP message size is 48 bytes
            var ntpData = new byte[48];
            //Setting the Leap Indicator, Version Number and Mode values
            ntpData[0] = 0x1B; //LI = 0 (no warning), VN = 3 (IPv4 only), Mode = 3 (Client Mode)
            // Only the first resolved address is used, and the socket is IPv4 only.
            var addresses = System.Net.Dns.GetHostEntry(host).AddressList;
            //The UDP port number assigned to NTP is 123
            var ipEndPoint = new System.Net.IPEndPoint(addresses[0], 123);
            //NTP uses UDP
            var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            socket.Connect(ipEndPoint);
            socket.ReceiveTimeout = 3000;
            socket.Send(ntpData);
            // Throws a SocketException if no reply arrives within the 3000 ms timeout.
            socket.Receive(ntpData);
            socket.Close();
            //Offset to get to the "Transmit Timestamp" field (time at which the reply 
            //departed the server for the client, in 64-bit timestamp format."
            const byte serverReplyTime = 40;
            //Get the seconds part
            ulong intPart = BitConverter.ToUInt32(ntpData, serverReplyTime);
            //Get the seconds fraction
            ulong fractPart = BitConverter.ToUInt32(ntpData, serverReplyTime + 4);
            //Convert From big-endian to little-endian
            intPart = SwapEndianness(intPart);
            fractPart = SwapEndianness(fractPart);
            // The fraction is in units of 1/2^32 second, so fractPart 0x80000000 adds 500 ms.
            var milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);
            //**UTC** time
            var networkDateTime = (new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddMilliseconds((long)milliseconds);
            // Returns local time, unlike the UTC values stored in the licence list.
            return networkDateTime.ToLocalTime();
        }

        /// <summary>
        /// Reverses the byte order of the low 32 bits, so 0x11223344 becomes 0x44332211; higher
        /// bits are dropped.
        /// </summary>
        static uint SwapEndianness(ulong x) {
            return (uint)(((x & 0x000000ff) << 24) +
                           ((x & 0x0000ff00) << 8) +
                           ((x & 0x00ff0000) >> 8) +
                           ((x & 0xff000000) >> 24));
        }
    }
}
