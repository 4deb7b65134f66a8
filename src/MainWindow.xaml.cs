/*
 * A WPF window that drives a TCP speech client. On load it starts the client's listener on a port
 * taken from the form and subscribes to four notification events, each of which appends text to
 * the notify box on the UI thread. A send first puts the destination into the shared client
 * (SetServerInfo), then copies auth and speech options from the form into request properties
 * (SendSpeechData) and awaits sendSpeechDataEx. A received speech-recognition command is answered
 * by pointing the same client at the command's sender and sending a reply. The RSS handler loops
 * on a worker task, loading a feed, turning it into text and sending it at an interval until the
 * shared token is cancelled by the stop handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using System.ServiceModel.Syndication;

using System.Windows.Threading;
using HzClientTcpCommunication;
using HzClientSample.Properties;


namespace HzClientSample {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        //default value
        private const UInt16 DEFAULT_RECEIVE_PORT = 46100;
        /// <summary>
        /// Fallback ports used when the port text boxes do not parse: the receive port goes to
        /// ReceivePort, the server port to ServerPortNo.
        /// </summary>
        private const UInt16 DEFAULT_SERVER_PORT  = 46000;

        /// <summary>
        /// One client serves manual sends, RSS sends and command replies, and each send overwrites
        /// its destination and request properties, so whatever the last path set stays in place
        /// until the next one replaces it.
        /// </summary>
        private ClientTcpCommunication _cltTcpComm = null;

        /// <summary>
        /// A new source is created on each RSS click; btnStopRssData_Click cancels it, which ends
        /// the delay and the loop.
        /// </summary>
        private CancellationTokenSource _tokenSource;
        private CancellationToken _token;

        /// <summary>
        /// Kept as fields so that btnStopRssData_Click can close the reader while a feed is being
        /// read.
        /// </summary>
        private XmlReader _rdr = null;
        private SyndicationFeed _feed = null;

        public MainWindow() {
            this.InitializeComponent();
            
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            this._cltTcpComm = new ClientTcpCommunication();

            // Handlers are attached before the listener starts, so they are in place for the first
            // notification.
            this._cltTcpComm.evNotifyMessageEvent += new delegateNotifyMessageEvent(this.notifyCommunicatonMessage);
            this._cltTcpComm.evNotifyReceivedDisConnectEvent += new delegateNotifyReceivedDisConnectEvent(this.notifyReceivedDisconnect);
            this._cltTcpComm.evNotifyCompeteSpeech += new delegateNotifyCompleteSpeech(this.rcvNotifyCompleteSpeech);
            this._cltTcpComm.evNotifySendSpeechRecognitionCommand += new delegateNotifySendSpeechRecognitionCommand(this.rcvSendSpeechRecognitionCommand);

            UInt16 listenPortNo = 0;
            // An empty or out-of-range entry such as "70000", which does not fit a UInt16, falls
            // back to 46100.
            if(!UInt16.TryParse(this.txtLisnerPort.Text, out listenPortNo)) {
                listenPortNo = DEFAULT_RECEIVE_PORT;
            }
            this._cltTcpComm.ReceivePort = listenPortNo;

            this._cltTcpComm.startAsynchronousListener();

            this._cltTcpComm.ReceivedDataDecryptionKey = this.txtDecryptionKey.Text.Trim();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            this._cltTcpComm.cancelAsynchronousListener();
        }

        private void notifyReceivedDisconnect(String msg, int st) {
            // txtNotify can only be changed on the UI thread; BeginInvoke queues the update there
            // and returns without waiting for it.
            this.Dispatcher.BeginInvoke(
                DispatcherPriority.Send,
                new Action(() => {
                    // The status is printed in hex with at least two digits, so 10 shows as
                    // "0x0a".
                    this.txtNotify.Text += String.Format("{0}, Status[0x{1:x2}]\r\n", msg, st);
                }
            ));
        }
        private void notifyCommunicatonMessage(String msg, int msgId, int errCode) {
            this.Dispatcher.BeginInvoke(
                DispatcherPriority.Send,
                new Action(() => {
                    this.txtNotify.Text += String.Format("Message ID[{0}], Error Code[0x{1:x2}], {2}\r\n", msgId, errCode, msg);
                }
            ));
        }
        private void rcvNotifyCompleteSpeech(int result, String time_stamp) {
            this.Dispatcher.BeginInvoke(
                DispatcherPriority.Send,
                new Action(() => {
                    // The resource format string receives result as {0} and the timestamp as {1}.
                    String strMsg = String.Format(Properties.Resources.ReceivedNotifyCompleteSpeechMsg, result, time_stamp) + "\r\n";

                    this.txtNotify.Text += strMsg;
                }
            ));
        }
        private void rcvSendSpeechRecognitionCommand(SpeechRecognitionCommandInfo cmdInfo) {
            this.Dispatcher.BeginInvoke(
                DispatcherPriority.Send,
                new Action(() => {
                    String strMsg = String.Format(Properties.Resources.ReceivedNotifySendSpeechRecognitionCommandMsg,
                                                  cmdInfo.IpAddr,
                                                  cmdInfo.Port,
                                                  cmdInfo.Mode,
                                                  cmdInfo.Command,
                                                  cmdInfo.Timestamp) + "\r\n";

                    this.txtNotify.Text += strMsg;

                    //Weather forecast sample
                    String weatherMsg = "";
                    // Only the received command is lowercased, so this matches only if the
                    // resource value is itself lowercase.
                    if (cmdInfo.Command.ToLower() == Properties.Resources.CommandWeather) {
                        weatherMsg = Properties.Resources.WeatherInformationMsg;
                    } else {
                        weatherMsg = String.Format(Properties.Resources.WarningInvalidCommandDataReceviedMsg, cmdInfo.Command);
                    }

                    //send response
                    this._cltTcpComm.ServerPortNo = (int)cmdInfo.Port;
                    // This retargets the shared client at the command's sender; btnSendData_Click
                    // calls SetServerInfo again before its own sends.
                    this._cltTcpComm.ServerIP = cmdInfo.IpAddr;

                    // The reply is the device name on one line followed by the weather text or the
                    // warning; the other speech options still come from the form.
                    this.SendSpeechData(Properties.Resources.MyDeviceName + "\r\n" + weatherMsg);
                }
            ));
        }

        /// <summary>
        /// The three auth fields are editable only while the box is checked, and SendSpeechData
        /// sends them only in that state.
        /// </summary>
        private void chkAccount_Click(object sender, RoutedEventArgs e) {
            if (this.chkAccount.IsChecked == true) {
                this.txtAccountName.IsEnabled = true;
                this.txtPassword.IsEnabled = true;
                this.txtEncryptionKey.IsEnabled = true;
            } else {
                this.txtAccountName.IsEnabled = false;
                this.txtPassword.IsEnabled = false;
                this.txtEncryptionKey.IsEnabled = false;
            }
        }

        /// <summary>
        /// Throws when the server name is blank. btnSendData_Click writes the message to the notify
        /// box, and the RSS handler shows it in a message box.
        /// </summary>
        private void SetServerInfo()
        {
            //ready serer info
            int serverPortNo = 0;
            String serverIP = "";
            // The port is parsed as an int, so no range check is made here; text that does not
            // parse gives 46000.
            if (!int.TryParse(this.txtServerPort.Text.Trim(), out serverPortNo)) {
                serverPortNo = DEFAULT_SERVER_PORT;
            }
            if (this.txtServerName.Text.Trim() != "") {
                serverIP = this.txtServerName.Text.Trim();
            } else {
                throw new Exception(String.Format("Please enter ip or host name for access point.[{0}]", serverIP));
            }

            this._cltTcpComm.ServerPortNo = serverPortNo;
            this._cltTcpComm.ServerIP = serverIP;

        }

        //for rss repeat
        private async void SendSpeechData(String speechTxt)
        {
            // As an async void method it returns to its caller at the first await. Every exception
            // is caught here, so errors land in txtNotify and never reach the caller.
            try {
                UInt16 listenPortNo = 0;
                if (!UInt16.TryParse(this.txtLisnerPort.Text, out listenPortNo)) {
                    listenPortNo = DEFAULT_RECEIVE_PORT;
                }
                this._cltTcpComm.ReceivePort = listenPortNo;
                this._cltTcpComm.ReceivedDataDecryptionKey = this.txtDecryptionKey.Text.Trim();

                //auth
                this._cltTcpComm.ReceiveAckTimeOut = 40000;
                // When unchecked, the auth properties are set to null, so credentials from an
                // earlier send are not reused.
                if (this.chkAccount.IsChecked == true) {
                    this._cltTcpComm.ReqSendDataAccountName = this.txtAccountName.Text.Trim();
                    this._cltTcpComm.ReqSendDataPasswd = this.txtPassword.Text.Trim();
                    this._cltTcpComm.ReqSendDataEncryptKey = this.txtEncryptionKey.Text.Trim();

                } else {
                    this._cltTcpComm.ReqSendDataAccountName = null;
                    this._cltTcpComm.ReqSendDataPasswd = null;
                    this._cltTcpComm.ReqSendDataEncryptKey = null;
                }
                
                // Only the part before the first colon is parsed, so "12:xx" gives 12; a
                // non-numeric part leaves 0.
                String[] comboStrs = this.cmbLangCode.Text.Split(':');
                UInt16 spLocaleId = 0;
                UInt16.TryParse(comboStrs[0], out spLocaleId);
                this._cltTcpComm.ReqSendDataSpeechLocaleId = spLocaleId;

                // Selected indexes are cast straight to the enums, so the item order in each combo
                // box must match the enum values; with nothing selected the index is -1.
                this._cltTcpComm.ReqSendDataSpeechMode = (HzSpeechTextMode)this.cmbTextMode.SelectedIndex;
                this._cltTcpComm.ReqSendDataSpeechLevel = (HzSpeechLevel)this.cmbPriority.SelectedIndex;

                this._cltTcpComm.ReqSendDataSpeechGender = (HzSpeechGender)this.cmbGender.SelectedIndex;

                int spRepeat = 0;
                // A failed parse leaves 0, and the cast to byte keeps only the low eight bits, so
                // 300 becomes 44.
                int.TryParse(this.txtRepeat.Text.Trim(), out spRepeat);
                this._cltTcpComm.ReqSendDataSpeechRepeat = (byte)spRepeat;

                if (this.radCompletionNeed.IsChecked == true) {
                    this._cltTcpComm.ReqSendDataCompletionNoticeNecessity = HzSpCompletionNoticeNecessity.REQUIRED;
                } else {
                    this._cltTcpComm.ReqSendDataCompletionNoticeNecessity = HzSpCompletionNoticeNecessity.UNNEEDED;
                }
                
                this._cltTcpComm.ReqSendDataText = speechTxt;
                String timestamp = await this._cltTcpComm.sendSpeechDataEx();

                // A null timestamp marks a failed send, and ReceiveStatus holds the code shown in
                // the message.
                if (timestamp == null) {
                    throw new Exception(String.Format("Error Code：[0x{0:x2}]", this._cltTcpComm.ReceiveStatus));
                }

                this.txtNotify.Text += String.Format("Sent Timestamp[{0}]\r\n", timestamp);

            } catch (Exception e1) {
                this.txtNotify.Text += e1.Message + "\r\n";
            } finally {
                // This runs after the awaited send finishes, so the button that btnSendData_Click
                // disabled stays off for the whole send.
                if (!this.btnSendData.IsEnabled) {
                    this.btnSendData.IsEnabled = true;
                }
            }
        }


        /// <summary>
        //Send Speech Text
        /// </summary>
        private void btnSendData_Click(object sender, RoutedEventArgs e)
        {
            try {
                this.btnSendData.IsEnabled = false;

                this.SetServerInfo();

                this.SendSpeechData(this.txtSpeech.Text.Trim());

            } catch (Exception e1) {
                // SendSpeechData handles its own errors, so only SetServerInfo failures reach
                // here; the button is re-enabled because SendSpeechData's finally never ran.
                this.txtNotify.Text += e1.Message + "\r\n";
                this.btnSendData.IsEnabled = true;
            }
        }

        /// <summary>
        /// Speech Rss
        /// </summary>
        /// 
        private async void btnSendRssData_Click(object sender, RoutedEventArgs e) {
            try {

                this._tokenSource = new CancellationTokenSource();
                this._token = _tokenSource.Token;

                // Checked up front so that a blank server name fails before any feed is loaded.
                this.SetServerInfo();

                await Task.Run(async () => {
                    int interval = 0;
                    String[] rssArray = null;
                    // The lambda runs on a pool thread, so the combo boxes are read synchronously
                    // through the dispatcher.
                    this.Dispatcher.Invoke(new Action(() => {
                        int.TryParse(this.cmbRssInterval.Text, out interval);
                        rssArray = this.cmbRssFeed.Text.Split('|');
                    }));

                    // Minutes are converted to milliseconds, so 5 becomes 300000; 0 or unparsable
                    // text makes the loop run once.
                    interval = interval * 60 * 1000; //unit
                    // The feed text is "label|url"; without a '|' the whole text is the url. The
                    // label "Japanese" makes spaces in item titles become "、".
                    String url = rssArray[0];
                    if (rssArray.Length > 1) {
                        url = rssArray[1];
                    }

                    String rss = "";
                    do {
                        this._rdr = XmlReader.Create(url);
                        this._feed = SyndicationFeed.Load(this._rdr);
                        this._rdr.Close();

                        rss = this._feed.Title.Text + "\r\n";
                        foreach (SyndicationItem item in this._feed.Items) {
                            if (rssArray[0] == "Japanese") {  //Japanese
                                rss += item.Title.Text.Replace(" ", "、") + "\r\n";
                            } else {
                                rss += item.Title.Text + "\r\n";
                            }
                            rss += ((item.Summary != null) ? item.Summary.Text : "") + "\r\n";
                        }

                        // Invoke blocks the worker only until SendSpeechData reaches its first
                        // await, so the worker does not wait for the send to complete before
                        // delaying.
                        this.Dispatcher.Invoke(new Action(() => {
                            this.txtSpeech.Text = rss;
                            this.btnSendRssData.IsEnabled = false;
                            this.SetServerInfo();
                            this.SendSpeechData(rss);
                        }));

                        this._feed = null;

                        if (interval == 0) {
                            break;
                        }
                        // Cancelling during the delay throws TaskCanceledException out of the
                        // awaited Task.Run, so it reaches the catch and is shown in a message box.
                        await Task.Delay(interval, this._token);

                    } while (!this._token.IsCancellationRequested);

                });

            } catch (Exception e1) {
                MessageBox.Show(e1.Message);

            } finally {
                // The stop handler runs on every exit path, which cancels the token and re-enables
                // the RSS button.
                this.Dispatcher.Invoke(new Action(() => {
                    btnStopRssData_Click(sender, e);
                }));
            }

        }
        private void btnStopRssData_Click(object sender, RoutedEventArgs e) {
            // The source is null until the first RSS run; closing the reader is meant to interrupt
            // a feed that is still being read.
            if (this._tokenSource != null) {
                this._tokenSource.Cancel();
                if (this._rdr != null) {
                    this._rdr.Close();
                    this._rdr.Dispose();
                }
            }
            if (!this.btnSendRssData.IsEnabled) {
                this.btnSendRssData.IsEnabled = true;
            }
        }
    }
}
