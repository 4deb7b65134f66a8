// Stands in for the maker's client library, which no registry serves.
// Message ids, status codes, framing and cipher; the speech-app stand-in compiles this same file.
// A message is: id byte, flags byte, body length (Int32), body; an encrypted body is a random IV, then AES-CBC.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace HzClientTcpCommunication {
    internal sealed class HzMessage {
        public const byte MSG_SPEECH_DATA = 1;
        public const byte MSG_ACK = 2;
        public const byte MSG_COMPLETE_SPEECH = 3;
        public const byte MSG_RECOGNITION_COMMAND = 4;
        public const byte MSG_DISCONNECT = 5;

        public const byte FLAG_ENCRYPTED = 1;

        public const int STATUS_OK = 0x00;
        public const int STATUS_CONNECT_FAILED = 0x10;
        public const int STATUS_ACK_TIMEOUT = 0x11;
        public const int STATUS_ACCOUNT_REFUSED = 0x20;
        public const int STATUS_DECRYPT_FAILED = 0x21;
        public const int STATUS_UNREADABLE = 0x22;
        public const int STATUS_UNKNOWN_MESSAGE = 0x23;

        public byte Id;
        public bool Encrypted;
        public byte[] Body;

        public static void Send(Stream stream, byte msgId, String key, Action<BinaryWriter> writeBody) {
            MemoryStream body = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(body, Encoding.UTF8)) {
                writeBody(writer);
            }
            byte[] data = body.ToArray();
            bool encrypted = !String.IsNullOrEmpty(key);
            if (encrypted) {
                using (Aes aes = CreateAes(key)) {
                    aes.GenerateIV();
                    using (ICryptoTransform enc = aes.CreateEncryptor()) {
                        byte[] cipher = enc.TransformFinalBlock(data, 0, data.Length);
                        data = new byte[aes.IV.Length + cipher.Length];
                        aes.IV.CopyTo(data, 0);
                        cipher.CopyTo(data, aes.IV.Length);
                    }
                }
            }
            BinaryWriter frame = new BinaryWriter(stream, Encoding.UTF8);
            frame.Write(msgId);
            frame.Write(encrypted ? FLAG_ENCRYPTED : (byte)0);
            frame.Write(data.Length);
            frame.Write(data);
            frame.Flush();
        }

        public static HzMessage Receive(Stream stream) {
            BinaryReader frame = new BinaryReader(stream, Encoding.UTF8);
            HzMessage msg = new HzMessage();
            msg.Id = frame.ReadByte();
            msg.Encrypted = (frame.ReadByte() & FLAG_ENCRYPTED) != 0;
            int length = frame.ReadInt32();
            if (length < 0) {
                throw new InvalidDataException("Negative message length.");
            }
            msg.Body = frame.ReadBytes(length);
            if (msg.Body.Length != length) {
                throw new EndOfStreamException();
            }
            return msg;
        }

        // Throws CryptographicException when an encrypted body does not decrypt with the key.
        public BinaryReader Open(String key) {
            byte[] data = this.Body;
            if (this.Encrypted) {
                using (Aes aes = CreateAes(key)) {
                    byte[] iv = new byte[aes.BlockSize / 8];
                    if (data.Length < iv.Length) {
                        throw new CryptographicException("Encrypted body too short.");
                    }
                    Array.Copy(data, iv, iv.Length);
                    aes.IV = iv;
                    using (ICryptoTransform dec = aes.CreateDecryptor()) {
                        data = dec.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    }
                }
            }
            return new BinaryReader(new MemoryStream(data), Encoding.UTF8);
        }

        private static Aes CreateAes(String key) {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create()) {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
            }
            return aes;
        }
    }
}
