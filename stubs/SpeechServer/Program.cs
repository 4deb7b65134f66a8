// Stands in for the remote speech app: prints the speech it is sent instead of reading it aloud,
// and sends each line typed on its standard input to its client as a recognised voice command.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HzClientTcpCommunication;

namespace SpeechServer {
    public static class Program {
        // HzSpCompletionNoticeNecessity.REQUIRED, as the client library writes it
        private const byte NOTICE_REQUIRED = 0;

        private static UInt16 _port = 46000;
        private static String _key = "";
        private static String _account = "";
        private static String _password = "";

        private static IPAddress _clientAddr = null;
        private static UInt16 _clientPort = 0;

        public static void Main(String[] args) {
            if (args.Length > 0) {
                _port = UInt16.Parse(args[0]);
            }
            if (args.Length > 1) {
                _key = args[1];
            }
            if (args.Length > 2) {
                _account = args[2];
            }
            if (args.Length > 3) {
                _password = args[3];
            }

            TcpListener listener = new TcpListener(IPAddress.Any, _port);
            listener.Start();
            Console.WriteLine("Speech app stand-in listening on port {0}", _port);
            new Thread(() => {
                while (true) {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => receiveSpeechData(client)).Start();
                }
            }).Start();

            String line;
            while ((line = Console.ReadLine()) != null) {
                if (_clientAddr == null) {
                    Console.WriteLine("No client is known yet.");
                } else if (line == "quit") {
                    sendToClient(HzMessage.MSG_DISCONNECT, (w) => {
                        w.Write(HzMessage.STATUS_OK);
                        w.Write("The speech app ended the communication.");
                    });
                } else {
                    sendToClient(HzMessage.MSG_RECOGNITION_COMMAND, (w) => {
                        w.Write(_port);
                        w.Write(0);
                        w.Write(line);
                        w.Write(DateTime.Now.ToString("HH:mm:ss"));
                    });
                }
                if (line == "quit") {
                    Environment.Exit(0);
                }
            }
        }

        private static void receiveSpeechData(TcpClient client) {
            IPAddress sender = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
            int status = HzMessage.STATUS_OK;
            String timestamp = "";
            bool noticeRequired = false;
            try {
                using (client) {
                    NetworkStream stream = client.GetStream();
                    HzMessage msg = HzMessage.Receive(stream);
                    if (msg.Id != HzMessage.MSG_SPEECH_DATA) {
                        status = HzMessage.STATUS_UNKNOWN_MESSAGE;
                    } else {
                        try {
                            BinaryReader r = msg.Open(_key);
                            timestamp = r.ReadString();
                            UInt16 receivePort = r.ReadUInt16();
                            String account = r.ReadString();
                            String password = r.ReadString();
                            UInt16 localeId = r.ReadUInt16();
                            byte mode = r.ReadByte(), level = r.ReadByte(), gender = r.ReadByte(), repeat = r.ReadByte();
                            noticeRequired = r.ReadByte() == NOTICE_REQUIRED;
                            String text = r.ReadString();
                            if (_account != "" && (account != _account || password != _password)) {
                                status = HzMessage.STATUS_ACCOUNT_REFUSED;
                            } else {
                                Console.WriteLine("Speak from {0} [{1}] locale {2} mode {3} level {4} gender {5} repeat {6}: {7}",
                                                  sender, timestamp, localeId, mode, level, gender, repeat, text);
                                _clientAddr = sender;
                                _clientPort = receivePort;
                            }
                        } catch (Exception) {
                            status = HzMessage.STATUS_DECRYPT_FAILED;
                        }
                    }
                    if (status != HzMessage.STATUS_OK) {
                        Console.WriteLine("Refused a message from {0}: status 0x{1:x2}", sender, status);
                    }
                    HzMessage.Send(stream, HzMessage.MSG_ACK, null, (w) => {
                        w.Write(status);
                        w.Write(timestamp);
                    });
                }
            } catch (Exception e) {
                Console.WriteLine("Could not read a message from {0}: {1}", sender, e.Message);
                return;
            }
            if (status == HzMessage.STATUS_OK && noticeRequired) {
                sendToClient(HzMessage.MSG_COMPLETE_SPEECH, (w) => {
                    w.Write(0);
                    w.Write(timestamp);
                });
            }
        }

        private static void sendToClient(byte msgId, Action<BinaryWriter> writeBody) {
            try {
                using (TcpClient client = new TcpClient()) {
                    client.Connect(_clientAddr, _clientPort);
                    HzMessage.Send(client.GetStream(), msgId, _key, writeBody);
                }
            } catch (Exception e) {
                Console.WriteLine("Could not reach the client at {0}:{1}: {2}", _clientAddr, _clientPort, e.Message);
            }
        }
    }
}
