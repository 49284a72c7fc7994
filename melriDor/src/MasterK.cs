/*
 * Drives a serial controller by exchanging ASCII frames: requests go out wrapped in 0x05…0x04, and
 * replies come back as 0x06…0x03 or start with 0x15 for a refusal. Init opens the port and must
 * succeed before any exchange. RunMonitor then starts a background thread that alternates two
 * kinds of pass: a read of the relay area, decoded into input and output bit arrays with
 * IOValueChanged raised for each changed bit, and the overridable UserMonitorCode. SetOutput,
 * UserWrite, Read_RelayPort and Close share one AutoResetEvent gate and hold it for a whole
 * request and reply. Traffic and errors surface through the Message and DataMessage events and the
 * errorMessage field.
 */
namespace melriDor
{
    using System;
    using System.Threading;
    using System.ComponentModel;
    using System.IO.Ports;
    using System.Windows.Forms;
    using System.Collections.Generic;
    using System.Collections;
    using System.Linq;
    using System.Text;
    using System.Diagnostics;
    using System.Threading.Tasks;
    /// <summary>
    /// The constructor creates a closed port and allocates 64 input and 64 output slots. Init later
    /// sets the port name and baud.
    /// </summary>
    public class MasterK : IDisposable
    {
        #region properties

        /// <summary>
        /// Milliseconds slept at the start of every WriteSync, before the frame is written. Init
        /// sets it from GetInterframeDelay.
        /// </summary>
        protected int interframe_delay;
        /// <summary>
        /// Milliseconds computed by GetIntercharDelay, set by Init together with interframe_delay.
        /// </summary>
        protected int interchar_delay;
        private string savefil = string.Empty;
        public bool bAIMonitor = false;
        /// <summary>
        /// When false, the monitor thread skips Read_RelayPort on its read passes but still
        /// alternates with UserMonitorCode.
        /// </summary>
        public bool bDIOMonitor = true;
        /// <summary>
        /// Holds the last error text. RaiseMessage with isError, both parsers and WriteSync
        /// overwrite it, and Write and SetOutput clear it at their start.
        /// </summary>
        public string errorMessage = string.Empty;
        Stopwatch aiMonWatch = new Stopwatch();
        /// <summary>
        /// Framing bytes: wSTX and wETX open and close outgoing frames, and rSTX and rETX open and
        /// close replies. A reply may instead open with 0x15, which the receive loop and the parser
        /// treat as a refusal.
        /// </summary>
        protected byte wSTX = 0x05;
        protected byte wETX = 0x04;
        protected byte rSTX = 0x06;
        protected byte rETX = 0x03;
        /// <summary>
        /// Clock and last-byte timestamp used by ReceiveByte. sw_ch is created only by a successful
        /// Init, and Send resets char_tmo to 0.
        /// </summary>
        private Stopwatch sw_ch;
        private long char_tmo;
        protected bool bSyncRecvOK = false;
        protected bool _isInit = false;
        public bool disposed = false;
        /// <summary>
        /// Loop flag for bwMonitor. RunMonitor sets it and starts the thread; StopMonitor clears
        /// it, and the thread leaves after its current pass.
        /// </summary>
        public bool bRunMonitor;
        /// <summary>
        /// Target length of one monitor pass in milliseconds. Shorter passes are padded with a
        /// sleep.
        /// </summary>
        public long LoopDelay;

        /// <summary>
        /// Per-frame parse state that ClearBuffer resets.
        /// </summary>
        protected byte _CommandCode = 0x00;
        protected bool _bDlc = false;
        protected int _dlc = 0;
        protected bool _bStx = false;
        protected bool _bEtx = false;
        /// <summary>
        /// Current pin images, indexed by pin number. Run_RelayPortData and RaiseEvent write them;
        /// INPUT, OUTPUT and the array getters read them.
        /// </summary>
        protected bool[] _valueI;
        protected bool[] _valueO;
        /// <summary>
        /// Values already reported through IOValueChanged. A bit raises the event only while it
        /// differs from its entry here, and the entry is then brought level.
        /// </summary>
        protected bool[] OldvalueI;
        protected bool[] OldvalueO;

        protected System.Threading.Thread thMonitor;    //쓰레드
        /// <summary>
        /// Held across a whole request and reply by UserWrite, SetOutput, its delayed revert,
        /// Read_RelayPort and Close.
        /// </summary>
        protected System.Threading.AutoResetEvent _mre;       //뮤텍스 
        protected SerialPort _device;
        protected string _mreowner = string.Empty;
        /// <summary>
        /// Reply from the latest Read_RelayPort, stored even when it parsed with errors. WriteSync
        /// clears it before each exchange.
        /// </summary>
        public sRecvMessage LastRecvMessage;
        /// <summary>
        /// Parsed form of the frame written most recently. Run_RelayPortData reads its VarName to
        /// decide how to decode the reply.
        /// </summary>
        public sSendMessage lastSendMessage;
        public DateTime lastSendTime;
        public byte[] lastSendBuffer;
        protected Stopwatch wat = new Stopwatch();
        /// <summary>
        /// Length in milliseconds of the latest monitor pass, measured before the padding sleep.
        /// </summary>
        public double ThreadSpeed = 0;
        public byte IDX = 0x00;
        /// <summary>
        /// Alternates between 0 and 1, so the monitor thread runs a read on one pass and
        /// UserMonitorCode on the next.
        /// </summary>
        byte loopIndex = 0;
        /// <summary>
        /// Time of the last reply accepted by Read_RelayPort, checked by isValid. It starts at
        /// construction time.
        /// </summary>
        DateTime lastrecvTime = DateTime.Now;
        #endregion

        #region device functions
        /// <summary>
        /// Polls the port for one byte and returns it. It returns -1 when no byte arrives before
        /// sw_ch has run 10 ms past char_tmo. Each received byte moves char_tmo to the current
        /// sw_ch reading, so the 10 ms window counts from the previous byte. sw_ch is created by
        /// Init, so this needs a successful Init first.
        /// </summary>
        protected int ReceiveByte()
        {
            int recv_char;

            bool ch_end = false;
            if (!this.sw_ch.IsRunning) sw_ch.Start();

            do
            {
                if (this._device.BytesToRead > 0)
                {

                    recv_char = this._device.ReadByte();
                    ch_end = true;
                }
                else
                    recv_char = -1;
            }
            while (!ch_end && this.sw_ch.ElapsedMilliseconds - this.char_tmo < 10);
            if (ch_end) this.char_tmo = this.sw_ch.ElapsedMilliseconds;

            return recv_char;
        }
        /// <summary>
        /// Returns 3.5 character times in whole milliseconds, rounded up, or a flat 2 ms above
        /// 19200 baud. A character counts one start bit, the data bits, a parity bit unless Parity
        /// is None, and the stop bits. Example at 9600 baud, 8N1: 10 bits × 3.5 = 35; 9600 / 35 =
        /// 274.3 per second, or 0.2743 per millisecond; 1 / 0.2743 = 3.65 ms, rounded up to 4.
        /// </summary>
        protected int GetInterframeDelay()
        {

            int delayvalue;
            if (this._device.BaudRate > 19200) delayvalue = 2;
            else
            {
                int each_char_bits = 1 + this._device.DataBits;
                each_char_bits += (this._device.Parity == Parity.None ? 0 : 1);
                // StopBits.None matches no case and adds nothing.
                switch (this._device.StopBits)
                {
                    case StopBits.One:
                        each_char_bits += 1;
                        break;
                    case StopBits.OnePointFive:
                    case StopBits.Two:
                        each_char_bits += 2;
                        break;
                }
                delayvalue = Convert.ToInt32(
                    Math.Ceiling(1 / (this._device.BaudRate / ((each_char_bits * 3.5)) / 1000.0)));
            }
            return delayvalue;
        }

        /// <summary>
        /// Uses the same bit count as GetInterframeDelay, but for 1.5 character times, and returns
        /// 1 ms above 19200 baud. At 9600 baud 8N1: 10 × 1.5 = 15; 9600 / 15 = 640 per second; 1000
        /// / 640 = 1.56 ms, rounded up to 2. At 19200 the same sum gives 0.78, rounded up to 1.
        /// </summary>
        protected int GetIntercharDelay()
        {
            int delayvalue;
            if (this._device.BaudRate > 19200)
                delayvalue = 1;
            else
            {
                int each_char_bits = 1 + this._device.DataBits;
                each_char_bits += (this._device.Parity == Parity.None ? 0 : 1);
                switch (this._device.StopBits)
                {
                    case StopBits.One:
                        each_char_bits += 1;
                        break;
                    case StopBits.OnePointFive:
                    case StopBits.Two:
                        each_char_bits += 2;
                        break;
                }
                delayvalue = Convert.ToInt32(
                    Math.Ceiling(1 / (this._device.BaudRate / ((each_char_bits * 1.5)) / 1000.0)));
            }
            return delayvalue;
        }
        #endregion


        #region Events
        /// <summary>
        /// Message carries text notices and errors from RaiseMessage. DataMessage carries raw
        /// frames tagged Tx, Rx or RxRaw from RaiseDataMessage.
        /// </summary>
        public event EventHandler<MessageEventArgs> Message;
        public event EventHandler<DataEventArgs> DataMessage;
        public event EventHandler<FrameEventArgs> ReceiveFrame;

        /// <summary>
        /// Raised for each changed bit by Run_RelayPortData and once per call by RaiseEvent.
        /// Exceptions thrown by its handlers are caught and passed on through IOErrorMessage.
        /// </summary>
        public event EventHandler<IOValueEventArgs> IOValueChanged;
        public event EventHandler<AIValueEventArgs> AIValueChanged;

        public event EventHandler<MessageEventArgs> IOErrorMessage;
        public event EventHandler<MessageEventArgs> AIErrorMessage;
        #endregion

        #region public varietys
        /// <summary>
        /// The constructor sets both to 64 before it sizes the value arrays from them.
        /// </summary>
        public int DOCount { get; protected set; }
        public int DICount { get; protected set; }
        #endregion

        #region public struct
        /// <summary>
        /// Decoded reply frame filled by Parse_RecvBuffer. Buffer holds a copy of the raw bytes,
        /// and Data holds the hex text after the 10-character header.
        /// </summary>
        public struct sRecvMessage
        {
            public String Device;
            public char Command;
            public String CmdType;
            public int BlockCount;
            public int DataLen;
            public String Data;
            public String FullString;
            [Description("전체 메세지 영역")]
            public byte[] Buffer;
            [Description("체크섬 2byte(CRC 16)")]
            public byte[] checksum;
            [Description("체크섬에 오류가 있는지 확인합니다.(true일경우 오류)")]
            public bool isCSError;
            [Description("기타메세지")]
            public string Message;

            [Description("정보를 삭제합니다.")]
            public void Clear()
            {
                // Clear leaves Device, Command and CmdType as they were.
                this.Message = "NOTSET";
                this.Data = null;
                this.Buffer = null;
                this.checksum = null;
                this.isCSError = false;
                this.BlockCount = 0;
                this.DataLen = 0;
                this.FullString = string.Empty;
            }

            [Description("응답코드가 NAK인지확인합니다. NAK응답은 컨트롤러로부터 오류가 수신되었음을 의미합니다.")]
            public bool isNAK
            {
                get
                {
                    // Reads Buffer[0], so Buffer must be non-null and non-empty. isError tests
                    // Buffer for null before it reaches this property.
                    if (this.Buffer[0] == 0x15) return true;
                    else return false;
                }
            }

            [Description("오류가 있는지 체크합니다. 버퍼가 없거나 체크섬 오류 ,  DLC오류등을 체크 합니다.")]
            public bool isError
            {
                get
                {
                    // A 'W' reply and a refusal both leave BlockCount at 0, so isError is true for
                    // them as well as for a missing buffer or a checksum flag.
                    if ((this.Buffer == null) || this.isCSError ||
                        (this.BlockCount == 0) || this.isNAK)
                        return true;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Decoded outgoing frame filled by Parse_SendBuffer and kept in lastSendMessage.
        /// </summary>
        public struct sSendMessage
        {
            public string Device;
            public char Command;
            public string CmdType;

            public int DeviceLength;
            public int NumberofBlock;
            public string VarName;
            public int DataLen;
            public string Data;

            [Description("전체 메세지 영역")]
            public byte[] Buffer;
            public string Strbuffer;
            [Description("체크섬 2byte(CRC 16)")]
            public byte[] checksum;
            [Description("체크섬에 오류가 있는지 확인합니다.(true일경우 오류)")]
            public bool isCSError;
            [Description("기타메세지")]
            public string Message;

            [Description("정보를 삭제합니다.")]
            public void Clear()
            {
                this.Data = string.Empty;
                this.Message = "NOTSET";
                this.Buffer = null;
                this.checksum = null;
                this.isCSError = false;
                this.DeviceLength = 0;
                this.NumberofBlock = 0;
                this.DataLen = 0;
                this.Strbuffer = string.Empty;
            }

            [Description("오류가 있는지 체크합니다. 버퍼가 없거나 체크섬 오류 ,  DLC오류등을 체크 합니다.")]
            public bool isError
            {
                get
                {
                    // DeviceLength is set only for 'R' and 'W' frames, so a frame with any other
                    // command reads as an error.
                    if ((this.Buffer == null) || this.isCSError || (this.DeviceLength == 0))
                        return true;
                    else
                        return false;
                }
            }
        }
        #endregion

        #region public ENum
        /// <summary>
        /// Opcode values carried by FrameEventArgs.
        /// </summary>
        [Description("Operation Code , 이 코드값으로 컨트롤 보드에 명령합니다.")]
        public enum eOpCode : byte
        {
            GET_IO_DATA = 0x00,         //I/O 상태가져오기
            RELAY_OUTPUT = 0x01,       // 릴레이 입출력
        }


        /// <summary>
        /// Tells IOValueEventArgs and RaiseEvent whether an index refers to _valueI or _valueO.
        /// </summary>
        public enum eIOPINDIR : byte
        {
            [Description("Digital Input")]
            INPUT = 0,
            [Description("Digital Output")]
            OUTPUT,
        }


        /// <summary>
        /// Tags DataMessage payloads: Tx for a written frame, Rx for a complete reply, and RxRaw
        /// for each single byte as it is read.
        /// </summary>
        [Description("")]
        public enum eMsgType : int
        {
            [Description("")]
            Rx = 0,
            [Description("")]

            Tx,
            RxRaw

        }


        public enum eErrorCode : byte
        {
            [Description("포트가사용중입니다.")]
            PortBusy = 0x00,
            [Description("열려있지않습니다.")]
            NotOpen = 0x01,
            [Description("쓰기오류")]
            WriteError = 0x02,
            [Description("읽기오류")]
            ReadError = 0x03,
            [Description("프레임오류")]
            FrameError = 0x04,
            [Description("체크섬오류")]
            ChecksumError = 0x05
        }
        #endregion
        /// <summary>
        /// Reports whether the monitor thread is still alive, which can lag behind bRunMonitor:
        /// after StopMonitor the thread first finishes its current pass.
        /// </summary>
        [Browsable(false), Description("I/O보드 핀 상태를 쓰레드를 이용하여 읽고 있는지 여부")]
        public bool isRunMonitor
        {
            get
            {
                if (thMonitor == null) return false;
                return thMonitor.IsAlive;
            }
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits preceded by a space, so the bytes 0x15 and
        /// 0x30 become ' 15 30'. Null or empty input gives an empty string.
        /// </summary>
        [Description("")]
        protected string GetHexString(byte[] input)
        {
            if (input == null || input.Length < 1)
                return string.Empty;
            StringBuilder sb = new StringBuilder();
            foreach (byte b in input)
                sb.Append(" " + b.ToString("X2"));

            return sb.ToString();
        }
        [Description("")]
        protected bool isX64
        {
            get
            {
                if (IntPtr.Size == 8)
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// True only when the port is open and the last Init succeeded. Closing the port alone
        /// makes this false without touching _isInit.
        /// </summary>
        [Description("")]
        public bool IsInit
        {
            get
            {
                if (!this.IsOpen() || !this._isInit)
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// Needs at least one byte. A first byte of 0x15 is reported through RaiseMessage as an
        /// error, which also stores the hex dump in errorMessage.
        /// </summary>
        [Description("")]
        protected bool isNak(byte[] buffer)
        {
            if (buffer[0] == 0x15)
            {
                String mg = this.GetHexString(buffer);
                this.RaiseMessage(true, "NAK Response : " + mg);
                return true;
            }
            else
                return false;
        }

        #region 생성자
        /// <summary>
        /// Sets up a closed port at 9600 baud with 2-second read and write timeouts; Init replaces
        /// the name and baud. ReadTimeout also bounds the receive loop in WriteSync.
        /// </summary>
        public MasterK()
        {
            this._device = new SerialPort();
            this._device.BaudRate = 9600;
            this._device.DtrEnable = false;
            this._device.WriteTimeout = 2000;
            this._device.ReadTimeout = 2000;
            this._device.DiscardNull = true;
            // The gate starts open, and each exchange closes it while a frame is in flight. A
            // WaitOne that passes closes it at once and each Set lets one waiter through, so two
            // exchanges never pass together.
            this._mre = new AutoResetEvent(true);
            this.bRunMonitor = false;
            this.LoopDelay = 150;
            this.DICount = 64;
            this.DOCount = 64;
            this._valueI = new bool[this.DICount];
            this._valueO = new bool[this.DOCount];
            this.OldvalueI = new bool[this._valueI.Length];
            this.OldvalueO = new bool[this._valueO.Length];
            // Current and reported values both start false, so the first read raises
            // IOValueChanged only for bits that come back set.
            for (int i = 0; i < this._valueI.Length; i++)
            {
                this._valueI[i] = false;
                this.OldvalueI[i] = false;
            }
            for (int i = 0; i < this._valueO.Length; i++)
            {
                this._valueO[i] = false;
                this.OldvalueO[i] = false;
            }
        }
        #endregion

        #region 소멸자
        /// <summary>
        /// 클래스가 소멸될때 이벤트
        /// </summary>
        ~MasterK()
        {
            // On the finalizer path, Dispose(false) only clears the monitor flag. The port is
            // closed and disposed only through Dispose().
            this.Dispose(false);
        }
        #endregion

        #region Methods

        public bool IsOpen()
        {
            if (this._device == null) return false;
            else return this._device.IsOpen;
        }

        /// <summary>
        /// Resets the per-frame parse fields. With ClearDeviceBuffer it also discards both port
        /// buffers.
        /// </summary>
        protected void ClearBuffer(bool ClearDeviceBuffer = false)
        {
            this._dlc = 0;
            this._bDlc = false;
            this._bStx = false;
            this._CommandCode = 0x00;
            if (ClearDeviceBuffer)
            {
                this._device.DiscardInBuffer();
                this._device.DiscardOutBuffer();
            }
        }

        /// <summary>
        /// Passes this instance to a new fIOMonitor and calls Show on it.
        /// </summary>
        [Description("")]
        public void ShowIOMonitor()
        {
            fIOMonitor f = new fIOMonitor(this);
            f.Show();
        }

        #region MakeHTML

        /// <summary>
        /// Page fragments used by MakeHTML. getTableHeadStr adds a Return column for struct
        /// members; getTableHead serves class members and getTableHeadEnum serves enum fields.
        /// </summary>
        private string getHtmlHeader()
        {
            return @"<html><head><script src=""https://rawgit.com/google/code-prettify/master/loader/run_prettify.js?autoload=true&amp;skin=sunburst&amp;lang=css"" defer></script><link rel=""stylesheet"" href=""styles.css""></head><body>";
        }
        private string getHtmlTail()
        {
            return @"</body></html>";
        }
        private string getTableHeadStr()
        {
            return @"<table> <thead> <tr> <td>Type</td> <td>Name</td> <td>Return</td> <td>Description</td> </tr> </thead> <tbody>";
        }
        private string getTableHead()
        {
            return @"<table> <thead> <tr> <td>Type</td> <td>Name</td><td>Description</td> </tr> </thead> <tbody>";
        }
        private string getTableHeadEnum()
        {
            return @"<table> <thead> <tr> <td>Return</td> <td>Name</td> <td>Description</td> </tr> </thead> <tbody>";
        }
        private string getTableTail()
        {
            return @"</tbody></table>";
        }


        /// <summary>
        /// Keeps only the part after the first '+', which reflection uses to join a nested type to
        /// its container. Example: 'melriDor.MasterK+eMsgType' with its first seven characters cut
        /// by the caller becomes 'or.MasterK+eMsgType', and this returns 'eMsgType'.
        /// </summary>
        private string findReturnType(string fieldname)
        {
            if (fieldname.IndexOf('+') >= 0)
            {
                return fieldname.Split('+')[1];
            }
            return fieldname;
        }
        /// <summary>
        /// Substring(7) drops the first seven characters of the type name, turning 'System.Int32'
        /// into 'Int32'. Properties and fields are looked up again by name on source, and a
        /// property that this lookup misses falls through to an empty string.
        /// </summary>
        private string getMethodReturnType(Type source, System.Reflection.MemberInfo member)
        {

            switch (member.MemberType)
            {
                case System.Reflection.MemberTypes.Method:
                    return source.GetMethod(member.Name).ReturnType.ToString().Substring(7);
                case System.Reflection.MemberTypes.Property:
                    var prop = source.GetProperty(member.Name);
                    if (prop != null)
                        return (prop).PropertyType.FullName.Substring(7);
                    break;
                case System.Reflection.MemberTypes.Field:
                    var fld = source.GetField(member.Name);
                    string tp = (fld.FieldType.FullName.Substring(7));
                    return findReturnType(tp);
            }
            return "";
        }
        /// <summary>
        /// Builds one HTML page from reflection. Type 2 lists the members of sRecvMessage, type 1
        /// lists the fields of eIOPINDIR, eErrorCode and eOpCode, and any other value lists the
        /// public methods, properties, events and fields of the runtime type, so subclass members
        /// appear too. The last column repeats the member name.
        /// </summary>
        public string MakeHTML(byte type = 0)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(this.getHtmlHeader());
            if (type == 2)
            {
                Type tp = typeof(sRecvMessage);
                sb.AppendLine("<h4 class=\"structure\">[ " + tp.Name + " ]</h4>");
                sb.AppendLine(this.getTableHeadStr());
                foreach (System.Reflection.MemberInfo member in tp.GetMembers())
                {
                    // Skips property accessors and the Equals, GetHashCode and GetType entries.
                    // ToString is not filtered and still appears.
                    if (member.Name.StartsWith("get_") || member.Name.StartsWith("set_")
                        || member.Name.StartsWith("Equals") || member.Name.StartsWith("GetHashCode") ||
                        member.Name.StartsWith("GetType")) continue;
                        
                    sb.AppendLine("<tr>");
                    sb.AppendLine(" <td>" + member.MemberType.ToString() + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine(" <td>" + getMethodReturnType(tp, member) + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine("</tr>");
                }

                sb.AppendLine(this.getTableTail());
            }
            else if (type==1)
            {
                var tp = typeof(eIOPINDIR);
                sb.AppendLine("<h4 class=\"enum\">[ " + tp.Name + " ]</h4>");
                sb.AppendLine(this.getTableHeadEnum());
                foreach (System.Reflection.FieldInfo member in tp.GetFields())
                {
                    // Enum types expose a value__ field that holds their storage. The test for a
                    // trailing double underscore drops it and leaves the named values.
                    if (member.Name.StartsWith("get_") || member.Name.StartsWith("set_")
                      || member.Name.StartsWith("Equals") || member.Name.StartsWith("GetHashCode") ||
                      member.Name.StartsWith("GetType") || member.Name.EndsWith("__")) continue;

                    sb.AppendLine("<tr>");
                    sb.AppendLine(" <td>" + "Byte" + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine("</tr>");
                }

                sb.AppendLine(this.getTableTail());
                tp = typeof(eErrorCode);
                sb.AppendLine("<h4 class=\"enum\">[ " + tp.Name + " ]</h4>");
                sb.AppendLine(this.getTableHeadEnum());
                foreach (System.Reflection.FieldInfo member in tp.GetFields())
                {
                    if (member.Name.StartsWith("get_") || member.Name.StartsWith("set_")
                        || member.Name.StartsWith("Equals") || member.Name.StartsWith("GetHashCode") ||
                        member.Name.StartsWith("GetType") || member.Name.EndsWith("__")) continue;

                    sb.AppendLine("<tr>");
                    sb.AppendLine(" <td>" + "Byte" + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine("</tr>");
                }

                sb.AppendLine(this.getTableTail());
                tp = typeof(eOpCode);
                sb.AppendLine("<h4 class=\"enum\">[ " + tp.Name + " ]</h4>");
                sb.AppendLine(this.getTableHeadEnum());
                foreach (System.Reflection.FieldInfo member in tp.GetFields())
                {
                    if (member.Name.StartsWith("get_") || member.Name.StartsWith("set_")
                        || member.Name.StartsWith("Equals") || member.Name.StartsWith("GetHashCode") ||
                        member.Name.StartsWith("GetType") || member.Name.EndsWith("__")) continue;

                    sb.AppendLine("<tr>");
                    sb.AppendLine(" <td>" + "Byte" + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine("</tr>");
                }
                sb.AppendLine(this.getTableTail());
            }
            else
            {
                sb.AppendLine("<h4 class=\"method\">[ Methods ]</h4>");
                sb.AppendLine(this.getTableHead());
                foreach (System.Reflection.MethodInfo member in this.GetType().GetMethods())
                {
                    // add_ and remove_ are the event accessor methods, which GetMethods returns
                    // along with get_ and set_.
                    if (member.Name.StartsWith("get_") || member.Name.StartsWith("set_")
                        || member.Name.StartsWith("Equals") || member.Name.StartsWith("GetHashCode") ||
                        member.Name.StartsWith("GetType") || member.Name.StartsWith("add_")
                        || member.Name.StartsWith("remove_")) continue;

                    sb.AppendLine("<tr>");
                    sb.AppendLine(" <td>" + this.findReturnType(member.ReturnType.ToString().Substring(7)) + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine("</tr>");
                }
                sb.AppendLine(this.getTableTail());

                sb.AppendLine("<h4 class=\"method\">[ Properties ]</h4>");
                sb.AppendLine(this.getTableHead());
                foreach (System.Reflection.PropertyInfo member in this.GetType().GetProperties())
                {
                    if (member.Name.StartsWith("get_") || member.Name.StartsWith("set_")
                       || member.Name.StartsWith("Equals") || member.Name.StartsWith("GetHashCode") ||
                       member.Name.StartsWith("GetType") || member.Name.StartsWith("add_")
                       || member.Name.StartsWith("remove_")) continue;
                    sb.AppendLine("<tr>");
                    sb.AppendLine(" <td>" + this.findReturnType(member.PropertyType.FullName.Substring(7)) + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine("</tr>");
                }
                sb.AppendLine(this.getTableTail());

                sb.AppendLine("<h4 class=\"method\">[ Events ]</h4>");
                sb.AppendLine(this.getTableHead());
                foreach (System.Reflection.EventInfo member in this.GetType().GetEvents())
                {
                    if (member.Name.StartsWith("get_") || member.Name.StartsWith("set_")
                     || member.Name.StartsWith("Equals") || member.Name.StartsWith("GetHashCode") ||
                     member.Name.StartsWith("GetType") || member.Name.StartsWith("add_")
                     || member.Name.StartsWith("remove_")) continue;
                    sb.AppendLine("<tr>");
                    // Events get an empty type cell.
                    sb.AppendLine(" <td>" + string.Empty + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine("</tr>");
                }
                sb.AppendLine(this.getTableTail());

                sb.AppendLine("<h4 class=\"method\">[ Fields ]</h4>");
                sb.AppendLine(this.getTableHead());
                foreach (System.Reflection.FieldInfo member in this.GetType().GetFields())
                {
                    if (member.Name.StartsWith("get_") || member.Name.StartsWith("set_")
                        || member.Name.StartsWith("Equals") || member.Name.StartsWith("GetHashCode") ||
                        member.Name.StartsWith("GetType") || member.Name.StartsWith("add_")
                        || member.Name.StartsWith("remove_")) continue;

                    sb.AppendLine("<tr>");
                    sb.AppendLine(" <td>" + this.findReturnType(member.FieldType.FullName.Substring(7)) + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine(" <td class=\"tleft\">" + member.Name + "</td>");
                    sb.AppendLine("</tr>");
                }
                sb.AppendLine(this.getTableTail());
            }

            sb.AppendLine(this.getHtmlTail());
            return sb.ToString();
        }
        #endregion
        /// <summary>
        /// (RECV)버퍼를 해석하여 구조체에 담습니다.
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public sRecvMessage Parse_RecvBuffer(byte[] buffer)
        {
            // Expected reply layout by byte index: 0 start (rSTX, or 0x15 for a refusal), 1-2
            // station, 3 command, 4-5 type, 6-7 block count and 8-9 data length as hex. From index
            // 10 come BlockCount × DataLen × 2 hex characters, and rETX is last. Bad input does
            // not throw out of here; problems are recorded in Message, in errorMessage and as a
            // zero BlockCount, which makes isError true.
            sRecvMessage resp = new sRecvMessage();
            resp.Clear();//데이터 삭제
            resp.Message = string.Empty;

            if (buffer == null)
            {
                resp.Message = "null buffer";
                return resp;
            }

            
            // FullString is decoded before the length check, so even a short reply keeps its text.
            resp.FullString = Encoding.Default.GetString(buffer);

            if ((buffer == null) || (buffer.Length < 5))
            {
                resp.Message = "No Buffer";
                this.errorMessage = resp.Message;
                return resp;
            }//데이터버퍼가 5보다작음
            // Buffer is copied before the STX/ETX check, so a frame with wrong ends still returns
            // a non-null Buffer. WriteSync tests only that Buffer is non-null.
            resp.Buffer = new byte[buffer.Length];
            buffer.CopyTo(resp.Buffer, 0);

            if (((buffer[0] != this.rSTX) && (buffer[0] != 0x15)) || (buffer[buffer.Length - 1] != this.rETX))
            {
                resp.Message = "No STX,ETX";
                this.errorMessage = resp.Message;
                return resp;
            }//STX/ETX오류

            try
            {
                resp.checksum = new byte[2];
                resp.isCSError = false;	//체크섬 오류 없음.
                resp.Device = Encoding.Default.GetString(buffer, 1, 2);
                resp.Command = (char)buffer[3];
                resp.CmdType = Encoding.Default.GetString(buffer, 4, 2);
                // A write acknowledgement carries no block count or data.
                if (resp.Command == 'W')
                {
                    resp.BlockCount = 0;
                    resp.DataLen = 0;
                    resp.Data = null;
                }
                else
                {
                    if (!resp.isNAK)
                    {
                        resp.BlockCount = Convert.ToInt32(Encoding.Default.GetString(buffer, 6, 2), 16);
                        resp.DataLen = Convert.ToInt32(Encoding.Default.GetString(buffer, 8, 2), 16);
                        // Example: BlockCount 1 and DataLen 0x10 give 32 hex characters, so
                        // FullString needs at least 42 characters. A shorter reply zeroes
                        // BlockCount and leaves Data empty.
                        int iLen = resp.BlockCount * resp.DataLen * 2;
                        if (resp.FullString.Length < (iLen + 10))
                        {
                            resp.BlockCount = 0;
                            resp.Data = string.Empty;
                            this.errorMessage = "Frame length Error:" + resp.FullString;

                        }
                        else
                        {
                            resp.Data = resp.FullString.Substring(10, iLen);
                        }
                        
                    }
                }
            }

            catch (Exception e)
            {
                // Malformed hex in the count fields ends up here and zeroes BlockCount.
                resp.BlockCount = 0;
                this.errorMessage = e.Message;
            }
            // The generic text is used only when errorMessage is still empty at this point, as
            // after a refusal or a 'W' reply.
            if (resp.isError && (this.errorMessage == ""))
                this.errorMessage = "Recvbuffer Has Error";

            return resp;
        }

        /// <summary>
        /// (전송)버퍼를 해석하여 구조체에 담습니다.
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public sSendMessage Parse_SendBuffer(byte[] buffer)
        {
            // Decodes an outgoing frame. Unlike Parse_RecvBuffer, its int.Parse and Substring
            // calls are outside any try, so a malformed frame throws to the caller.
            sSendMessage resp = new sSendMessage();
            resp.Clear();//데이터 삭제
            resp.Message = string.Empty;

            if ((buffer == null) || (buffer.Length < 5))
            {
                resp.Message = "No Buffer";
                this.errorMessage = resp.Message;
                return resp;
            }//데이터버퍼가 5보다작음
            resp.Buffer = new byte[buffer.Length];
            resp.Strbuffer = Encoding.Default.GetString(buffer);
            buffer.CopyTo(resp.Buffer, 0);

            if ((buffer[0] != this.wSTX) || (buffer[buffer.Length - 1] != this.wETX))
            {
                resp.Message = "No STX,ETX";
                this.errorMessage = resp.Message;
                return resp;
            }//STX/ETX오류

            resp.checksum = new byte[2];
            resp.isCSError = false;	//체크섬 오류 없음.
            resp.Device = Encoding.Default.GetString(buffer, 1, 2);
            
            resp.Command = (char)buffer[3];
            // 'R' layout: 4-5 type, 6-7 name length, the name, then a two-digit count. For the
            // monitor request 0x05 '00RSB06%PW00008' 0x04 this gives the name '%PW000' and DataLen
            // 8.
            if (resp.Command == 'R')
            {
                resp.CmdType = resp.Strbuffer.Substring(4, 2);
                resp.DeviceLength = int.Parse(resp.Strbuffer.Substring(6, 2));
                resp.VarName = resp.Strbuffer.Substring(8, resp.DeviceLength);
                resp.DataLen = int.Parse(resp.Strbuffer.Substring(8 + resp.DeviceLength, 2));
            }
            else if (resp.Command == 'W')
            {
                resp.CmdType = Encoding.Default.GetString(buffer, 4, 2);
                // An SB write carries a length, a name, a hex count and then data. The data count,
                // Length - 11 - DeviceLength, ends the substring just before the final character,
                // the wETX.
                if (resp.CmdType == "SB")
                {
                    resp.NumberofBlock = 0;
                    resp.DeviceLength = int.Parse(resp.Strbuffer.Substring(6, 2));
                    resp.VarName = resp.Strbuffer.Substring(8, resp.DeviceLength);
                    resp.DataLen = Convert.ToByte(resp.Strbuffer.Substring(8 + resp.DeviceLength, 2), 16);
                    int datalen = resp.Strbuffer.Length - 2 - 10 - resp.DeviceLength + 1;
                    resp.Data = resp.Strbuffer.Substring(10 + resp.DeviceLength, datalen);
                }
                else
                {
                    // Other writes, such as the 'SS' frame from SetOutput, have 6-7 block count,
                    // 8-9 name length, the name, then two data characters. For 0x05
                    // '00WSS0107%PX004001' 0x04 this gives 1 block, the name '%PX0040' and Data
                    // '01'.
                    resp.NumberofBlock = int.Parse(resp.Strbuffer.Substring(6, 2));
                    resp.DeviceLength = int.Parse(resp.Strbuffer.Substring(8, 2));
                    resp.VarName = resp.Strbuffer.Substring(10, resp.DeviceLength);
                    resp.Data = resp.Strbuffer.Substring(10 + resp.DeviceLength, 2);
                    resp.DataLen = resp.Data.Length / 2;
                }
            }


            return resp;
        }

        #region RaiseEvent

        /// <summary>
        /// Decodes a read reply into the pin images when the last request named a P area. Refusals
        /// and other request types are ignored. Only 32 bits are unpacked per direction, so only
        /// indices 0-31 of each 64-entry array are refreshed here.
        /// </summary>
        [Description("")]
        protected void Run_RelayPortData(ref sRecvMessage message)
        {
            if (message.isNAK)
                return;

            if (message.Command == 'R')
            {
                if (message.CmdType == "SB")
                {
                    // For '%PW000' the second character is 'P'.
                    var devtype = this.lastSendMessage.VarName.Substring(1, 1);
                    switch (devtype)
                    {
                        case "P":
                            // Data must hold at least 24 characters. Of its 8-digit groups, the
                            // first (P000-P001) feeds the inputs and the third (P004-P005) feeds
                            // the outputs.
                            var inputWords = message.Data.Substring(0, 8);
                            var outputWords = message.Data.Substring(16, 8);
                            // Eight hex digits always fit Convert.ToInt32; values above 0x7FFFFFFF
                            // come back negative with the same bits.
                            int inputValue = Convert.ToInt32(inputWords, 16);
                            int outputValue = Convert.ToInt32(outputWords, 16);
                            byte[] inputBytes = BitConverter.GetBytes(inputValue);
                            byte[] outputBytes = BitConverter.GetBytes(outputValue);
                            // On a little-endian machine this byte swap puts the first four hex
                            // digits in bits 0-15 and the next four in bits 16-31. Example:
                            // '00010000' is 0x00010000, its bytes 00 00 01 00 reorder to 01 00 00
                            // 00, and only input 0 reads true.
                            BitArray inputBits = new BitArray(new byte[] { inputBytes[2], inputBytes[3], inputBytes[0], inputBytes[1] });
                            for (int i = 0; i < inputBits.Length; i++)
                            {
                                this._valueI[i] = inputBits.Get(i);
                                // The event is raised before OldvalueI is updated, so a handler
                                // that calls GetInputState still sees the old bit. A throwing
                                // handler does not stop the update.
                                if (this.OldvalueI[i] != this._valueI[i])
                                {
                                    #region Event Raise
                                    try
                                    {
                                        if (this.IOValueChanged != null)
                                            this.IOValueChanged(this, new IOValueEventArgs(eIOPINDIR.INPUT, i, this.OldvalueI[i], this._valueI[i]));

                                    }
                                    catch (Exception e)
                                    {
                                        if (this.IOErrorMessage != null)
                                            this.IOErrorMessage(this, new MessageEventArgs(true, e.Message));
                                    }
                                    #endregion

                                    this.OldvalueI[i] = this._valueI[i];
                                }
                            }
                            // Outputs use the same byte order as inputs.
                            BitArray outputBits = new BitArray(new byte[] { outputBytes[2], outputBytes[3], outputBytes[0], outputBytes[1] });
                            for (int i = 0; i < outputBits.Length; i++)
                            {
                                this._valueO[i] = outputBits.Get(i);
                                if (this.OldvalueO[i] != this._valueO[i])
                                {
                                    #region Event Raise
                                    try
                                    {
                                        if (this.IOValueChanged != null)
                                            this.IOValueChanged(this, new IOValueEventArgs(eIOPINDIR.OUTPUT, i, this.OldvalueO[i], this._valueO[i]));

                                    }
                                    catch (Exception e)
                                    {
                                        if (this.IOErrorMessage != null)
                                            this.IOErrorMessage(this, new MessageEventArgs(true, e.Message));
                                    }
                                    #endregion

                                    this.OldvalueO[i] = this._valueO[i];
                                }
                            }
                            
                            break;

                    }

                }
            }
        }
        #endregion

        #endregion

        /// <summary>
        /// Discards both port buffers so stale reply bytes are gone before the new frame goes out,
        /// then writes the packet and restarts the ReceiveByte window at char_tmo 0. A failure
        /// becomes an error message and a false return.
        /// </summary>
        protected bool Send(byte[] packet)
        {
            try
            {
                this._device.DiscardInBuffer();
                System.Threading.Thread.Sleep(1);
                this._device.DiscardOutBuffer();
                System.Threading.Thread.Sleep(1);

                this._device.Write(packet, 0, packet.Length);
                this.char_tmo = 0;
                return true;
            }
            catch (Exception e)
            {
                this.RaiseMessage(true, "Device Send Error : " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Clears errorMessage, stamps lastSendTime and parses the packet into lastSendMessage
        /// before sending, so Run_RelayPortData later decodes the reply against the request that
        /// produced it. The Tx DataMessage is raised only after a successful send.
        /// </summary>
        protected bool Write(byte[] packet)
        {
            this.bSyncRecvOK = false;

            this.errorMessage = string.Empty;
            this.lastSendTime = DateTime.Now;
            this.lastSendMessage = this.Parse_SendBuffer(packet);
            bool ret = this.Send(packet);
            if (!ret)
                this.RaiseMessage(true, "Tx Error : " + Encoding.Default.GetString(packet));
            else
                this.RaiseDataMessage(eMsgType.Tx, packet);


            return ret;
        }

        public byte[] UserWrite(string command)
        {
            // Waits at most one second for the gate, then keeps it closed during the exchange, so
            // the monitor thread and SetOutput wait instead of interleaving frames.
            if (!this._mre.WaitOne(1000))
            {
                this.RaiseMessage(true, "UserWrite Wait on timeout");
                return null;
            }
            this._mre.Reset();
            // WriteSync returns null on a timeout, a send failure or a reply too short to parse,
            // and the gate is released in each of those cases.
            byte[] retBuffer = this.WriteSync(command);
            this._mre.Set();
            return retBuffer;
        }

        /// <summary>
        /// A string whose first character is 0x05 is sent as already framed; any other string is
        /// wrapped, so '00RSB06%PW00008' goes out as 0x05, those 15 bytes and 0x04.
        /// Encoding.Default turns each ASCII character into one byte. The callers shown here hold
        /// the gate around this call.
        /// </summary>
        protected byte[] WriteSync(string command)
        {
            var Valuebyte = Encoding.Default.GetBytes(command);
            if (command[0] == this.wSTX)
            {
                return this.WriteSync(Valuebyte);
            }

            List<byte> fbuffer = new List<byte>();
            fbuffer.Add(this.wSTX);
            fbuffer.AddRange(Valuebyte);
            fbuffer.Add(this.wETX);
            return this.WriteSync(fbuffer.ToArray());
        }
        /// <summary>
        /// Sends one frame and busy-polls the port until a reply ends with rETX or ReadTimeout
        /// milliseconds pass, then returns the reply bytes or null. It does not take the gate
        /// itself.
        /// </summary>
        protected byte[] WriteSync(byte[] command)
        {
            if (this.savefil == "")
            {
                this.savefil = System.Environment.CurrentDirectory + "\rxBuffer.txt";
            }
            bool bTimeout = false;
            this.errorMessage = "Wait Data #2";
            this.LastRecvMessage.Clear();
            List<byte> xbuffer = new List<byte>();
            wat.Restart();
            // The inter-frame pause comes before the write, which spaces this frame from the
            // previous exchange.
            System.Threading.Thread.Sleep(this.interframe_delay);

            #region Write
            if (!this.Write(command))
            {
                this.errorMessage = "sync Buffer is null(1)";
                return null;
            }
            #endregion
            bool bEtx = false;

            #region Receive

            Stopwatch sTime = new Stopwatch();
            sTime.Start();
            int ch = 0;
            long ms = 0;
            //시간경과를 위해 데이텅가 없어도 계속 루프.
            do
            {
                int btr = 0;
                try
                {
                    btr = this._device.BytesToRead;
                }
                catch (System.Exception er)
                {
                    RaiseMessage(true, er.Message);
                }
                if (btr > 0)
                {
                    #region Read Byte
                    try
                    {
                        ch = this._device.ReadByte();
                        this.RaiseDataMessage(eMsgType.RxRaw, new byte[] { (byte)ch });

                        // A start byte or 0x15 empties the buffer and starts over, so noise
                        // received before the reply start is dropped.
                        if (ch == this.rSTX || ch == 21)
                        {
                            xbuffer.Clear();
                            xbuffer.Add((byte)ch);
                        }
                        else if (ch == this.rETX)
                        {
                            xbuffer.Add((byte)ch);
                            bEtx = true;
                            // Leaving on rETX skips the elapsed-time update below, so ms keeps the
                            // previous reading, which was below ReadTimeout, and cannot trip the
                            // timeout test.
                            break;
                        }
                        else
                        {
                            xbuffer.Add((byte)ch);
                        }
                    }
                    catch
                    {
                    }
                    #endregion
                }

                ms = sTime.ElapsedMilliseconds;

            }
            while (!bEtx && (this._device.ReadTimeout > ms));
            // Needs sw_ch from a successful Init.
            this.sw_ch.Stop();

            sTime.Stop();
            // With the 2000 ms timeout set by the constructor, a silent controller holds each
            // exchange, and the gate, for two seconds.
            if (ms >= this._device.ReadTimeout)
            {
                this.errorMessage = string.Format("Writesync TimeOut({0})", this._device.ReadTimeout);
                bTimeout = true;
            }
            byte[] ret = new byte[xbuffer.Count];
            xbuffer.CopyTo(ret);

            #endregion
            if (bTimeout)
            {
                this.RaiseMessage(true, this.errorMessage);
                return null;
            }

            // The Rx event passes the assembled frame, and RaiseDataMessage parses it once more.
            this.RaiseDataMessage(eMsgType.Rx, ret);


            sRecvMessage resp = this.Parse_RecvBuffer(ret);

            // Here Buffer is null only for replies under five bytes. Frames with bad ends or
            // counts still come back, and callers inspect them.
            if (resp.Buffer == null)
            {
                this.errorMessage = "sync buffer is null(2)";
                this.RaiseMessage(true, this.errorMessage);
                return null;
            }

            return resp.Buffer;
        }

        #region Public Custom Methods
        /// <summary>child class에 의해 추가된 메서드 호출용</summary>
        public virtual void UserMonitorCode()
        {
        }
        /// <summary>
        /// Waits up to 3 s for the gate so the port is not closed in the middle of an exchange,
        /// then closes it and reopens the gate. On a timeout the port stays open.
        /// </summary>
        [Description("")]
        public void Close()
        {
            if (this._device.IsOpen)
            {
                if (this._mre.WaitOne(3000))
                {
                    this._mre.Reset();
                    this._mreowner = "Close";
                    this._device.Close();
                    this._mre.Set();
                }
                else
                {
                    this.RaiseMessage(true, "close error timeout");
                }
            }
        }

        [Description("")]
        public virtual void Dispose()
        {
            //리소스를 해제
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Clears the monitor flag, then closes and releases the port. The wait handle stays, since
        /// the monitor thread can still run one pass after StopMonitor.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // A second call returns at once, because the flag is set only after cleanup.
            if (this.disposed) return;

            // Release unmanaged resources.  If disposing is false,
            // only the following code is executed.
            this.StopMonitor();
            if (disposing)
            {
                // Close waits for the gate, so disposing while an exchange is in flight blocks for
                // up to 3 s.
                this.Close();
                this._device.Dispose();
            }

            this.disposed = true;
        }

        public string PortName
        {
            get
            {
                return this._device.PortName;
            }
            set
            {
                this._device.PortName = value;
            }
        }

        /// <summary>
        /// Closes any open port, applies the name and baud, opens the port and empties both
        /// buffers, then creates sw_ch and computes the two delays from the new settings. Any
        /// failure along the way leaves _isInit false and is reported through errorMessage and
        /// Message. The return value is the new _isInit.
        /// </summary>
        [Description("")]
        public bool Init(string port, int baud = 19200)
        {
            this.Close();
            this.errorMessage = string.Empty;
            this._device.PortName = port;
            this._device.BaudRate = baud;

            //장치에 에러가 있을 수 있으므로 실행부를 try 문으로 감쌉니다.
            try
            {
                this._device.Open();
                this._device.DiscardInBuffer();
                this._device.DiscardOutBuffer();
                this._isInit = true;
                this.sw_ch = new Stopwatch();
                this.interchar_delay = this.GetIntercharDelay();
                this.interframe_delay = this.GetInterframeDelay();
            }
            catch (Exception e)
            {
                this._isInit = false;
                this.errorMessage = e.Message;

                this.RaiseMessage(true, e.Message);
            }
            return this._isInit;
        }

        /// <summary>
        /// Returns the cached value from the last read. An index outside 0 to DICount-1 raises
        /// IOErrorMessage and returns false, which looks the same as an input that is off.
        /// </summary>
        [Description("")]
        public bool INPUT(int arridx)
        {
            if ((arridx < 0) || (arridx > (this.DICount - 1)))
            {
                if (this.IOErrorMessage != null) this.IOErrorMessage(this,
                    new MessageEventArgs(true, "INPUT Command : ArrayIndex Error Value=" + arridx.ToString()));
                return false;
            }
            return this._valueI[arridx];
        }


        /// <summary>
        /// Clone gives the caller its own copy, so changing it leaves _valueI unchanged.
        /// </summary>
        [Description("")]
        public bool[] getInputArray
        {
            get
            {
                return (bool[])this._valueI.Clone();
            }
        }
        /// <summary>
        /// Packs the 64 inputs into 8 bytes, with input i going to bit i%8 of byte i/8, and returns
        /// byte startindex. startindex 1 covers inputs 8-15, and values outside 0-7 throw
        /// IndexOutOfRangeException.
        /// </summary>
        public byte getInputValueToByte(int startindex)
        {
            BitArray inputBits = new BitArray(this._valueI);
            byte[] inputBytes = new byte[8];
            inputBits.CopyTo(inputBytes, 0);
            return inputBytes[startindex];
        }
        /// <summary>
        /// Uses the same packing, read as one Int64. On a little-endian machine input 0 is bit 0,
        /// and a set input 63 makes the value negative.
        /// </summary>
        public long getInputValue
        {
            get
            {
                BitArray inputBits = new BitArray(this._valueI);
                byte[] inputBytes = new byte[8];
                inputBits.CopyTo(inputBytes, 0);
                return BitConverter.ToInt64(inputBytes, 0);
            }
        }

        [Description("")]
        public bool[] getOutputArray
        {
            get
            {
                return (bool[])this._valueO.Clone();
            }
        }


        /// <summary>
        /// Bounds check and fallback work as in INPUT, against DOCount.
        /// </summary>
        [Description("")]
        public bool OUTPUT(int arridx)
        {
            if ((arridx < 0) || (arridx > (this.DOCount - 1)))
            {
                if (this.IOErrorMessage != null) this.IOErrorMessage(this,
                    new MessageEventArgs(true, "OUTPUT Command : ArrayIndex Error Value=" + arridx.ToString()));
                return false;
            }
            return this._valueO[arridx];
        }

        /// <summary>
        /// Built from OldvalueI, the last reported values: one character per pin, index 0 first,
        /// '1' for on.
        /// </summary>
        [Description("")]
        public string GetInputState()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < this.OldvalueI.Length; i++)
                sb.Append(this.OldvalueI[i] ? "1" : "0");
            return sb.ToString();
        }

        [Description("")]
        public string GetOutputState()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < this.OldvalueO.Length; i++)
                sb.Append(this.OldvalueO[i] ? "1" : "0");
            return sb.ToString();
        }
        [Description("")]
        public string GetErrorMessage()
        {
            return this.errorMessage;
        }

        /// <summary>
        /// Error messages also overwrite errorMessage. Handlers run on the calling thread, which
        /// can be the monitor thread or the SetOutput revert task.
        /// </summary>
        [Description("")]
        public void RaiseMessage(bool isError, string message)
        {
            if (isError)
                this.errorMessage = message;

            if (this.Message != null) this.Message(this, new MessageEventArgs(isError, message));
        }

        /// <summary>
        /// Rx frames are parsed first only for the errorMessage that Parse_RecvBuffer may set, and
        /// the parse result is discarded. A throwing DataMessage handler is caught and turned into
        /// an error message.
        /// </summary>
        [Description("")]
        public void RaiseDataMessage(eMsgType dir, byte[] Data)
        {
            try
            {
                if (dir == eMsgType.Rx) this.Parse_RecvBuffer(Data);
                if (this.DataMessage != null) this.DataMessage(this, new DataEventArgs(dir, Data));
            }
            catch (Exception er)
            {
                this.errorMessage = er.Message;
                this.RaiseMessage(true, "RaiseDataMessage:" + er.Message);
            }
        }
        #endregion

        #region 쓰레드 제어
        /// <summary>
        /// Always updates LoopDelay, which a running thread picks up on its next pass. A new thread
        /// starts only when bRunMonitor is false, and it is a background thread, so it does not
        /// keep the process alive.
        /// </summary>
        [Description("")]
        public void RunMonitor(int loopDelay_ = 150)
        {
            this.LoopDelay = loopDelay_;
            if (!this.bRunMonitor)
            {
                this.bRunMonitor = true;
                this.thMonitor = new Thread(this.bwMonitor);
                this.thMonitor.IsBackground = true;
                this.thMonitor.Start();
            }
        }
        /// <summary>
        /// Only clears the flag and returns. The thread exits after its current pass, which may
        /// include an exchange lasting up to ReadTimeout plus the padding sleep, or a 1 s idle
        /// sleep.
        /// </summary>
        [Description("")]
        public bool StopMonitor()
        {
            try
            {
                this.bRunMonitor = false;
                this.RaiseMessage(false, "Stop Monitor");

                return true;
            }
            catch (Exception err)
            {
                this.RaiseMessage(true, err.Message);
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Flips the cached output state, which is only as fresh as the last read or RaiseEvent, by
        /// sending its opposite through SetOutput. Unlike SetOutput, a bad index throws instead of
        /// returning false.
        /// </summary>
        [Description("")]
        public bool SetToggle(int arrIndex)
        {
            if (!this.IsInit) return false;

            if ((arrIndex < 0) || ((arrIndex + 1) > this.DOCount)) throw new Exception(string.Format("IDX Range Errror({0}~{1})", 0, this.DOCount - 1));
            var ret = OUTPUT(arrIndex);
            return SetOutput(arrIndex, !ret);
        }
        /// <summary>
        /// Writes one output bit under the gate and returns true when the reply starts with rSTX.
        /// Pin arrIndex maps to address 64 + arrIndex in hex: index 5 becomes 69, so the address is
        /// '%PX0045' and the frame text is '00WSS0107%PX0045' followed by '01' for on or '00' for
        /// off. A positive Duration schedules the opposite value afterwards.
        /// </summary>
        [Description("")]
        public bool SetOutput(int arrIndex, bool Value, int Duration = 0)
        {
            int Port;
            this.errorMessage = string.Empty;
            if (!this.IsInit)
            {
                return false;
            }

            if ((arrIndex < 0) || ((arrIndex + 1) > this.DOCount))
            {
                this.RaiseMessage(true, "SetOutput:ArrIndex Error = " + arrIndex.ToString());
                return false;
            }
            // Returns false if another exchange holds the gate for more than 1 s.
            if (!this._mre.WaitOne(1000))
            {
                this.RaiseMessage(true, "SetOutput Wait on timeout");
                return false;
            }

            this._mre.Reset();


            // A negative duration becomes 0, which means no revert.
            if (Duration < 0) Duration = 0;
            Port = 64 + arrIndex;
            var szdevice = "00WSS0107%PX00" + Port.ToString("X2");
            var sendvar = szdevice + (Value ? "01" : "00");
            var retBool = true;

            try
            {
                var ret = this.WriteSync(sendvar);

                if (ret == null)
                {
                    this.RaiseMessage(true, "SetOutput:No Response");
                    retBool = false;
                }
                else if (ret[0] == rSTX)
                {
                    // The revert runs on a pool thread after Duration ms and sends the opposite
                    // value under the gate. SetOutput has already returned by then, so a failure is
                    // reported only through Message.
                    if (Duration != 0)
                    {
                        Task.Factory.StartNew(
                            () =>
                            {
                                System.Threading.Thread.Sleep(Duration);
                                if (!this._mre.WaitOne(1000))
                                {
                                    this.RaiseMessage(true, "SetOutput:Duration toggle Wait on timeout");
                                    return;
                                }
                                var sendvar2 = szdevice + (Value ? "00" : "01");
                                var ret2 = this.WriteSync(sendvar2);
                                // The gate is set again whether or not a reply came.
                                this._mre.Set();
                                if (ret2 == null)
                                {
                                    this.RaiseMessage(true, "SetOutput:Duration toggle Error:No Reponse");
                                }

                            });
                    }
                }
                else
                {
                    // Any reply that does not open with rSTX, such as one starting with 0x15,
                    // counts as refused.
                    this.RaiseMessage(true, "SetOutput:Nak response");
                    retBool = false;
                }
            }
            catch (Exception er)
            {
                this.RaiseMessage(true, "SetOutput:" + er.Message);
                retBool = false;
            }
            // Reached on every path after the gate was taken, including caught exceptions.
            this._mre.Set();
            return retBool;
        }
        /// <summary>
        /// Changes state only when IOValueChanged has a subscriber. It then sets both the current
        /// and the reported value at ArrIDX and raises the event, giving the old value as the
        /// opposite of newvalue. ArrIDX must lie in 0-63, or the array write throws.
        /// </summary>
        [Description("")]
        public void RaiseEvent(eIOPINDIR Direction, int ArrIDX, bool newvalue)
        {
            #region Event Raise
            if (this.IOValueChanged != null)
            {
                if (Direction == eIOPINDIR.INPUT)
                {
                    this._valueI[ArrIDX] = newvalue;
                    this.OldvalueI[ArrIDX] = newvalue;
                }
                else
                {
                    this._valueO[ArrIDX] = newvalue;
                    this.OldvalueO[ArrIDX] = newvalue;
                }
                try
                {
                    if (this.IOValueChanged != null)
                        this.IOValueChanged(this, new IOValueEventArgs(Direction, ArrIDX, !newvalue, newvalue));

                }
                catch (Exception e)
                {
                    if (this.IOErrorMessage != null)
                        this.IOErrorMessage(this,
                            new MessageEventArgs(true, string.Format("{0},{1}:{2}:{3}", e.Message, Direction.ToString(), ArrIDX.ToString(), newvalue.ToString())));
                }
                #endregion
            }
        }


        #region Monitor Thread Function
        /// <summary>
        /// Runs until bRunMonitor is false. While IsInit is false it idles in 1 s sleeps; otherwise
        /// passes alternate between Read_RelayPort and UserMonitorCode, each padded with a sleep up
        /// to LoopDelay. Example: LoopDelay 150 and a 40 ms read give a 110 ms sleep, so one
        /// read-plus-user cycle takes at least 300 ms.
        /// </summary>
        [Description("")]
        protected void bwMonitor()
        {
            Stopwatch stw = new Stopwatch();
            while (this.bRunMonitor)
            {
                stw.Restart();
                if (!this.IsInit)
                {
                    this.aiMonWatch.Stop();
                    System.Threading.Thread.Sleep(1000);
                }
                else
                {
                    if (!this.aiMonWatch.IsRunning) this.aiMonWatch.Reset();


                    if (this.loopIndex == 0)
                    {
                        if (this.bDIOMonitor) this.Read_RelayPort();
                        this.loopIndex++;
                    }
                    else
                    {
                        this.UserMonitorCode();
                        this.loopIndex = 0;
                    }


                    stw.Stop();
                    // ThreadSpeed is not updated during idle passes.
                    this.ThreadSpeed = stw.ElapsedMilliseconds;


                    if (stw.ElapsedMilliseconds < this.LoopDelay)
                    {
                        System.Threading.Thread.Sleep((int)(this.LoopDelay - stw.ElapsedMilliseconds));
                    }
                }
            }

            stw.Stop();
        }
        #endregion

        #region Monitor function
        /// <summary>
        /// True while the last accepted read is less than 5 s old. lastrecvTime starts at
        /// construction time, so a new instance reads as valid for its first 5 s.
        /// </summary>
        public bool isValid
        {
            get
            {
                if ((DateTime.Now - this.lastrecvTime).TotalSeconds > 5) return false;
                else return true;
            }
        }
        /// <summary>
        /// Requests a count of 8 from '%PW000' under the gate. The reply is decoded into the pin
        /// arrays only when Parse_RecvBuffer finds no error, but it is stored in LastRecvMessage
        /// either way. A true return means only that some reply came back, not that it was valid.
        /// </summary>
        public bool Read_RelayPort()
        {
            if (!this._mre.WaitOne(1000))
            {
                this.RaiseMessage(true, "Read_RelayPort Wait on timeout");
                return false;
            }
            this._mre.Reset();
            // Builds '00RSB06%PW00008'; WriteSync adds the framing bytes.
            var sendVal = this.MakePacket(0x00, 'R', "SB", "%PW000", 8);
            var retBuffer = this.WriteSync(sendVal);
            if (retBuffer != null)
            {
                sRecvMessage resp = this.Parse_RecvBuffer(retBuffer);

                if (!resp.isError)
                {
                    this.Run_RelayPortData(ref resp);
                    this.lastrecvTime = DateTime.Now;
                }
                this.LastRecvMessage = resp;
            }

            this._mre.Set();
            return retBuffer != null;
        }
        #endregion


        /// <summary>
        /// Concatenates the station as two hex digits, the command, the type, the name length as
        /// two hex digits, the name and the count as two hex digits, then the optional data. No
        /// framing bytes are added. Example: station 0, 'R', 'SB', '%PW000' and 8 give
        /// '00RSB06%PW00008'.
        /// </summary>
        public string MakePacket(byte Station, char Command, string CmdType, string Device, byte NumberofData, string data = "")
        {
            var header = Station.ToString("X2").PadLeft(2, '0') + Command + CmdType;
            var txtVarlen = Device.Length.ToString("X2").PadLeft(2, '0');
            var Datalen = NumberofData.ToString("X2").PadLeft(2, '0');
            var szdevice = header + txtVarlen + Device + Datalen;
            if (data != "")
                szdevice += data;
            return szdevice;
        }

        #region EventArgs
        /// <summary>
        /// Keeps the array reference it is given. StrValue decodes it with Encoding.Default and
        /// returns an empty string for a null or empty buffer.
        /// </summary>
        public class DataEventArgs : System.EventArgs
        {
            private byte[] _buffer = null;
            public byte[] Value
            {
                get
                {
                    return this._buffer;
                }
            }
            public MasterK.eMsgType Direction { get; set; }
            public string StrValue
            {
                get
                {
                    if ((this._buffer == null) || (this._buffer.Length < 1)) return string.Empty;
                    else return System.Text.Encoding.Default.GetString(this._buffer);
                }
            }

            public DataEventArgs(MasterK.eMsgType dir_, byte[] buffer)
            {
                this._buffer = buffer;
                this.Direction = dir_;
            }
        }

        /// <summary>
        /// Read-only pair of an error flag and a text, built by RaiseMessage and by the code that
        /// raises IOErrorMessage.
        /// </summary>
        public class MessageEventArgs : System.EventArgs
        {
            protected bool _isError = false;
            protected string _message = string.Empty;

            public bool IsError
            {
                get
                {
                    return this._isError;
                }
            }
            public string Message
            {
                get
                {
                    return this._message;
                }
            }

            public MessageEventArgs(bool isError, string Message)
            {
                this._isError = isError;
                this._message = Message;
            }
        }

        /// <summary>
        /// Wraps one eOpCode for ReceiveFrame.
        /// </summary>
        public class FrameEventArgs : System.EventArgs
        {
            public MasterK.eOpCode OpCode { get; set; }
            public FrameEventArgs(MasterK.eOpCode opCode_)
            {
                this.OpCode = opCode_;
            }
        }

        /// <summary>
        /// Carries one pin change: direction, index, and old and new values, all read-only after
        /// construction.
        /// </summary>
        public class IOValueEventArgs : System.EventArgs
        {
            protected MasterK.eIOPINDIR _direction;
            protected int _arridx;
            protected bool _oldvalue;
            protected bool _newvalue;

            public MasterK.eIOPINDIR Direction
            {
                get
                {
                    return this._direction;
                }
            }
            public int ArrIDX
            {
                get
                {
                    return this._arridx;
                }
            }
            public bool OldValue
            {
                get
                {
                    return this._oldvalue;
                }
            }
            public bool NewValue
            {
                get
                {
                    return this._newvalue;
                }
            }
            public IOValueEventArgs(MasterK.eIOPINDIR dir, int arridx, bool oldvalue, bool newvalue)
            {
                this._direction = dir;
                this._arridx = arridx;
                this._oldvalue = oldvalue;
                this._newvalue = newvalue;
            }
        }

        /// <summary>
        /// Wraps a float array for AIValueChanged, storing the reference as given.
        /// </summary>
        public class AIValueEventArgs : System.EventArgs
        {
            public float[] Value { get; protected set; }


            public AIValueEventArgs(float[] value_)
            {
                this.Value = value_;
            }
        }
        #endregion
    }
}
