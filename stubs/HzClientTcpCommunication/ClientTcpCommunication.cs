// Stands in for the maker's client library, which no registry serves.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace HzClientTcpCommunication {
    public delegate void delegateNotifyMessageEvent(String msg, int msgId, int errCode);
    public delegate void delegateNotifyReceivedDisConnectEvent(String msg, int st);
    public delegate void delegateNotifyCompleteSpeech(int result, String time_stamp);
    public delegate void delegateNotifySendSpeechRecognitionCommand(SpeechRecognitionCommandInfo cmdInfo);

    public enum HzSpeechTextMode { TEXT, PHONETIC }
    public enum HzSpeechLevel { NORMAL, HIGH }
    public enum HzSpeechGender { MALE, FEMALE }
    public enum HzSpCompletionNoticeNecessity { REQUIRED, UNNEEDED }

    public class SpeechRecognitionCommandInfo {
        public String IpAddr { get; set; }
        public UInt16 Port { get; set; }
        public int Mode { get; set; }
        public String Command { get; set; }
        public String Timestamp { get; set; }
    }

    public class ClientTcpCommunication {
        public event delegateNotifyMessageEvent evNotifyMessageEvent;
        public event delegateNotifyReceivedDisConnectEvent evNotifyReceivedDisConnectEvent;
        public event delegateNotifyCompleteSpeech evNotifyCompeteSpeech;
        public event delegateNotifySendSpeechRecognitionCommand evNotifySendSpeechRecognitionCommand;

        public String ServerIP { get; set; }
        public int ServerPortNo { get; set; }
        public UInt16 ReceivePort { get; set; }
        public String ReceivedDataDecryptionKey { get; set; }
        public int ReceiveAckTimeOut { get; set; }
        public int ReceiveStatus { get; private set; }

        public String ReqSendDataAccountName { get; set; }
        public String ReqSendDataPasswd { get; set; }
        public String ReqSendDataEncryptKey { get; set; }
        public UInt16 ReqSendDataSpeechLocaleId { get; set; }
        public HzSpeechTextMode ReqSendDataSpeechMode { get; set; }
        public HzSpeechLevel ReqSendDataSpeechLevel { get; set; }
        public HzSpeechGender ReqSendDataSpeechGender { get; set; }
        public byte ReqSendDataSpeechRepeat { get; set; }
        public HzSpCompletionNoticeNecessity ReqSendDataCompletionNoticeNecessity { get; set; }
        public String ReqSendDataText { get; set; }

        private TcpListener _listener = null;

        // Returns the acknowledged timestamp, or null with the reason in ReceiveStatus.
        public Task<String> sendSpeechDataEx() {
            return Task.Run(() => {
                String timestamp = DateTime.Now.ToString("HH:mm:ss");
                using (TcpClient client = new TcpClient()) {
                    try {
                        client.Connect(this.ServerIP, this.ServerPortNo);
                    } catch (Exception) {
                        this.ReceiveStatus = HzMessage.STATUS_CONNECT_FAILED;
                        return null;
                    }
                    client.ReceiveTimeout = this.ReceiveAckTimeOut;
                    NetworkStream stream = client.GetStream();
                    try {
                        HzMessage.Send(stream, HzMessage.MSG_SPEECH_DATA, this.ReqSendDataEncryptKey, (w) => {
                            w.Write(timestamp);
                            w.Write(this.ReceivePort);
                            w.Write(this.ReqSendDataAccountName ?? "");
                            w.Write(this.ReqSendDataPasswd ?? "");
                            w.Write(this.ReqSendDataSpeechLocaleId);
                            w.Write((byte)this.ReqSendDataSpeechMode);
                            w.Write((byte)this.ReqSendDataSpeechLevel);
                            w.Write((byte)this.ReqSendDataSpeechGender);
                            w.Write(this.ReqSendDataSpeechRepeat);
                            w.Write((byte)this.ReqSendDataCompletionNoticeNecessity);
                            w.Write(this.ReqSendDataText ?? "");
                        });
                        BinaryReader ack = HzMessage.Receive(stream).Open(null);
                        this.ReceiveStatus = ack.ReadInt32();
                        String acked = ack.ReadString();
                        return (this.ReceiveStatus == HzMessage.STATUS_OK) ? acked : null;
                    } catch (IOException) {
                        this.ReceiveStatus = HzMessage.STATUS_ACK_TIMEOUT;
                        return null;
                    }
                }
            });
        }

        public void startAsynchronousListener() {
            this._listener = new TcpListener(IPAddress.Any, this.ReceivePort);
            this._listener.Start();
            TcpListener listener = this._listener;
            Task.Run(() => {
                while (true) {
                    TcpClient client;
                    try {
                        client = listener.AcceptTcpClient();
                    } catch (Exception) {
                        return;
                    }
                    Task.Run(() => this.receiveMessage(client));
                }
            });
        }

        public void cancelAsynchronousListener() {
            if (this._listener != null) {
                this._listener.Stop();
                this._listener = null;
            }
        }

        private void receiveMessage(TcpClient client) {
            int msgId = 0;
            try {
                using (client) {
                    HzMessage msg = HzMessage.Receive(client.GetStream());
                    msgId = msg.Id;
                    BinaryReader r = msg.Open(this.ReceivedDataDecryptionKey);
                    switch (msg.Id) {
                        case HzMessage.MSG_COMPLETE_SPEECH:
                            int result = r.ReadInt32();
                            this.evNotifyCompeteSpeech?.Invoke(result, r.ReadString());
                            break;
                        case HzMessage.MSG_RECOGNITION_COMMAND:
                            SpeechRecognitionCommandInfo info = new SpeechRecognitionCommandInfo();
                            info.IpAddr = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                            info.Port = r.ReadUInt16();
                            info.Mode = r.ReadInt32();
                            info.Command = r.ReadString();
                            info.Timestamp = r.ReadString();
                            this.evNotifySendSpeechRecognitionCommand?.Invoke(info);
                            break;
                        case HzMessage.MSG_DISCONNECT:
                            int st = r.ReadInt32();
                            this.evNotifyReceivedDisConnectEvent?.Invoke(r.ReadString(), st);
                            break;
                        default:
                            this.evNotifyMessageEvent?.Invoke("Unknown message received.", msgId, HzMessage.STATUS_UNKNOWN_MESSAGE);
                            break;
                    }
                }
            } catch (System.Security.Cryptography.CryptographicException) {
                this.evNotifyMessageEvent?.Invoke("Received message could not be decrypted.", msgId, HzMessage.STATUS_DECRYPT_FAILED);
            } catch (Exception e) {
                this.evNotifyMessageEvent?.Invoke("Received message could not be read: " + e.Message, msgId, HzMessage.STATUS_UNREADABLE);
            }
        }
    }
}
