using System;
using System.Drawing;
using System.Threading;

namespace AR
{
    /// <summary>
    /// StateMachine for Sequence
    /// </summary>
    /// <example>
    /// stateMachine에 Step적용 하는 법
    /// 
    /// StateMachine Sm= new StateMachine();
    /// Sm.Running += (s,e)=>{
    ///     switch(e.Step){
    ///         case 0: break;
    ///         case 1: break;
    ///         default: break;
    ///     }
    /// };
    /// 
    /// Sm.Start(); // 쓰레드상에서 구동
    ///</example>
    ///<table>
    ///<attributes>
    ///0,NORMAL,기본 정보
    ///1,STEPCHANGE, 스텝 변경에 대한 정보
    ///2,ERROR, 에러 메시지
    ///</attributes>
    ///</table>
    public class StateMachine
    {

        public DateTime UpdateTime;
        ///<summary>
        /// 밀리초 단위 Loop 소요 시간
        ///</summary> 
        public double Loop_ms { set; get; }
        /// <summary>
        /// 스텝이 바뀐 이후 시간을 Get
        /// </summary>
        public TimeSpan StepRunTime
        {
            get
            {
                // The constructor sets StepStartTime to this fixed date, so until the loop applies
                // its first step change, StepRunTime reads zero instead of an elapsed time.
                if (StepStartTime.Year == 1982) return new TimeSpan(0);
                else return DateTime.Now - StepStartTime;
            }
        }
        /// <summary>
        /// 스텝이 바뀐 시간
        /// </summary>
        protected DateTime StepStartTime;
        /// <summary>
        /// SM Loop 활성 여부
        /// </summary>
        public bool IsActive { get { return _bActive; } }
        /// <summary>
        /// SM Loop
        /// </summary>
        protected bool bLoop = true;
        /// <summary>
        /// 스텝이 첫 실행인지 여부, RunEventArg에 포함 되어 외부에서 확인 가능
        /// </summary>
        protected bool firstRun = false;  // for event stepCh
        /// <summary>
        /// 메시지 레벨
        /// </summary>
        protected byte _messageOption = 255;
        /// <summary>
        /// 메시지 옵션 종류
        /// </summary>
        public  enum eMsgOpt : byte
        {
            /// <summary>
            /// 일반 메시지
            /// </summary>
            NORMAL,
            /// <summary>
            /// 스텝 자동 변경시 메시치
            /// </summary>
            STEPCHANGE,
            /// <summary>
            /// 에러 메시지
            /// </summary>
            ERROR
        }
        /// <summary>
        /// 초기화 컨트롤
        /// </summary>
        public event EventHandler InitControl;
        /// <summary>
        /// 초기화 컨트롤를 발생시킴
        /// </summary>
        public void RaiseInitControl()
        {
            // The event passes null instead of an EventArgs instance, so handlers must not read
            // the args.
            if (InitControl != null)
                InitControl(this, null);
        }
        public class StateProgressEventArgs : EventArgs
        {
            public int Progress { get; private set; }
            public int MaxProgress { get; private set; }
            public string Message { get; private set; }
            public Color? ForeColor { get; private set; }
            public Color? BackColor1 { get; private set; }
            public Color? BackColor2 { get; private set; }
            public Color? ShadowColor { get; private set; }
            public Color? ProgressBackColor1 { get; private set; }
            public Color? ProgressBackColor2 { get; private set; }
            public StateProgressEventArgs(string message, int progress, int maxprogress, Color? textColor = null, Color? shadowColor = null, Color? progressbackColor1 = null, Color? progressbackColor2 = null, Color? backColor1 = null, Color? backColor2 = null)
            {
                Message = message;
                Progress = progress;
                MaxProgress = maxprogress;
                ShadowColor = shadowColor;
                ProgressBackColor1 =progressbackColor1 ;
                ProgressBackColor2 =progressbackColor2 ;
                ForeColor = textColor;
                BackColor1 = backColor1;
                BackColor2 = backColor2;
            }
        }
        /// <summary>
        /// 상태 진행 이벤트, 화면 ProgressBar를 닫기한 경우 사용
        /// </summary>
        public event EventHandler<StateProgressEventArgs> StateProgress;
        /// <summary>
        /// 상태 진행 (메시지)를 발생시킴
        /// </summary>
        public void RaiseStateProgress(int progress,string message ,int maxprogress,Color? textColor=null,Color? shadowColor=null,Color? progressbackColor1 = null,Color? progressbackColor2 = null, Color? backColor1 = null, Color? backColor2 = null)
        {
            if (StateProgress != null)
                StateProgress(this, new StateProgressEventArgs(message, progress, maxprogress,textColor,shadowColor, progressbackColor1,progressbackColor2,backColor1,backColor2));
        }

        /// <summary>
        /// 메시지 옵션 셋
        /// </summary>
        /// <param name="opt"></param>
        /// <param name="value"></param>
        public void SetMsgOpt(eMsgOpt opt ,bool value)
        {
            // Each option owns one bit, chosen by its enum value. For example, STEPCHANGE is 1, so
            // it controls mask 0x02. Bits above ERROR are never read.
            byte idx = (byte) opt;
            if (value)
                _messageOption = (byte)(_messageOption | (1 << idx));
            else
                _messageOption = (byte)(_messageOption & ~(1 << idx));
        }
        /// <summary>
        /// 메시지 옵션 전체 켬
        /// </summary>
        public void SetMsgOptOn()
        { _messageOption = 0xff; }
        /// <summary>
        /// 메시지 옵션 전체 끔
        /// </summary>
        public void SetMsgOptOff()
        { _messageOption = 0x00; }
        /// <summary>
        /// 메시지 옵션 Get
        /// </summary>
        /// <param name="opt"></param>
        /// <returns></returns>
        public bool GetMsgOpt(eMsgOpt opt)
        {
            byte idx = (byte)opt;
            // True only when that option's bit is set in _messageOption.
            return (_messageOption & (1 << idx)) > 0;
        }

        /// <summary>
        /// 메시지 이벤트 정의
        /// </summary>
        public class StateMachineMessageEventArgs : EventArgs
        {
            public string Header { private set; get; }
            public string Message { private set; get; }
            public StateMachineMessageEventArgs(string header_, string message_)
            {
                Message = message_;
                Header = header_;
            }
        }
        /// <summary>
        /// 상태메시지 발생 핸들러 
        /// </summary>
        public event EventHandler<StateMachineMessageEventArgs> Message;
        /// <summary>
        /// 스텝 스타트 이벤트, Raise가 가능 
        /// </summary>
        public event EventHandler StepStarted;
        /// <summary>
        /// 스텝 엔드 이벤트, Raise가 가능 
        /// </summary>
        public event EventHandler StepCompleted;
        /// <summary>
        /// 스텝 엔드 이벤트를 발생시킴
        /// </summary>
        public void RaiseStepCompleted()
        {
            if (StepCompleted != null)
                StepCompleted(this, null);
        }
        /// <summary>
        /// 스텝 스타트 이벤트를 발생
        /// </summary>
        public void RaiseStepStarted()
        {
            if (StepStarted != null)
                StepStarted(this, null);
        }
        /// <summary>
        /// 메시지 이벤트를 발생
        /// </summary>        
        private void RaiseMessage(string header,string msg)
        {
            if (Message != null)
                Message(this, new StateMachineMessageEventArgs(header,msg));
        }

        /// <summary>
        /// Step 변경 이벤트 정의
        /// </summary>
        public class StepChangeEventArgs : EventArgs
        {
            public byte Old { get; private set; }
            public byte New { get; private set; }
            public StepChangeEventArgs(byte old_, byte new_)
            {
                Old = old_;
                New = new_;
            }
        }
        /// <summary>
        /// Step 변경시 발생 핸들러
        /// </summary>
        public event EventHandler<StepChangeEventArgs> StepChanged;

        /// <summary>
        /// Step Per Second 이벤트 핸들러
        /// </summary>
        public event EventHandler SPS;
        /// <summary>
        /// Running 이벤트 정의
        /// </summary>
        public class RunningEventArgs : EventArgs
        {
            public bool isFirst { get; private set; }
            virtual public byte Step { get; private set; }
            public TimeSpan StepTime { get; private set; }
            public RunningEventArgs(byte step_, bool isfirst_, TimeSpan steptime_)
            {
                isFirst = isfirst_;
                Step = step_;
                StepTime = steptime_;
            }
        }
        /// <summary>
        /// Step Loop 핸들러, 루프가 돌 때마다 발생
        /// </summary>
        public event EventHandler<RunningEventArgs> Running;

        private byte prebackupstepo = 0; // 미리 백업받아 놓은 Old
        private byte prebackupstepn = 0; // 미리 백업받아 놓은 New
        /// <summary>
        /// 예약된 스텝
        /// </summary>
        protected byte newstep_=0;
        /// <summary>
        /// 이전 스텝
        /// </summary>
        protected byte oldstep_=0;
        public StateMachine()
        {
            UpdateTime = DateTime.Now;
            // All bits start on, so every message category is raised until an option is cleared.
            _messageOption = 255;
                
            worker = new Thread(Loop);
            // This is a foreground thread, so it keeps the process alive until Stop ends the loop.
            worker.IsBackground = false;
            // This date is the marker that StepRunTime checks for.
            StepStartTime = DateTime.Parse("1982-11-23");
            Loop_ms = 0;
        }
        /// <summary>
        /// 스테이트 머신 루프 한번 정지
        /// </summary>
        public void Stop()
        {
            bLoop = false;
        }
        /// <summary>
        /// 스테이트 머신 루프 한번 시작
        /// </summary>
        public void Start()
        {
            // A finished Thread cannot be started again, so a stopped worker is replaced and bLoop
            // is re-armed. Calling Start while the worker is still running throws
            // ThreadStateException from Thread.Start.
            if (worker.ThreadState == ThreadState.Stopped)
            {
                bLoop = true;
                worker = new Thread(Loop);
                worker.IsBackground = false;
            }

            worker.Start();
        }
        /// <summary>
        /// 스테이트 머신 워커 스레드
        /// </summary>
        protected Thread worker;
        private void Loop()
        {
            _bActive = true;
            if (GetMsgOpt(eMsgOpt.NORMAL))
                RaiseMessage("SM","Start");
            while (bLoop)
            {
                // This is the interval between loop iterations, including handler time and the 1
                // ms sleep. The first value counts from construction or from the end of the
                // previous run.
                Loop_ms = (DateTime.Now - UpdateTime).TotalMilliseconds;
                UpdateTime = DateTime.Now;
                if (SPS != null)
                {
                    SPS(this, new EventArgs());
                }

                // The reserved step stays in newstep_ after it is applied, so equality here means
                // no change is pending. firstRun is therefore true for exactly one Running call
                // after each change.
                if (getNewStep == Step)
                {
                    firstRun = false;
                }
                else
                {
                    if (GetMsgOpt(eMsgOpt.STEPCHANGE))
                        RaiseMessage("SM-STEP",string.Format("Step Changed {0} >> {1}", Step, getNewStep));
                    // The step is applied before StepStartTime is reset, so the first Running call
                    // of a new step sees a StepRunTime near zero.
                    StepApply(); // 최종적으로 스텝 변경
                    firstRun = true;
                    StepStartTime = DateTime.Now;
                }
              
                if (Running != null)
                {
                    // An exception thrown by a Running handler is turned into an SM-ERROR message
                    // and the loop keeps going. This message is raised regardless of the ERROR
                    // option bit.
                    try
                    {
                        Running(this, new RunningEventArgs(Step, firstRun,StepRunTime ));
                    }
                    catch (Exception ex)
                    {
                        RaiseMessage("SM-ERROR", ex.Message);
                    }
                }
                // The sleep stops the loop from spinning a core when handlers return immediately.
                Thread.Sleep(1);
            }

            _bActive = false;
            if (GetMsgOpt(eMsgOpt.NORMAL))
                RaiseMessage("SM", "Stop");
        }
        protected byte _step = 0;
        protected bool _bActive;

        /// <summary>
        /// 현재 스텝 값이 1인가
        /// </summary>
        public bool isRunning { get { return Step == 1; } }

        /// <summary>
        /// 현재 스텝을 저장함
        /// </summary>        
        public void PushStep()
        {
            prebackupstepo = oldstep_;
            prebackupstepn = _step;
        }

        /// <summary>
        /// 저장된 스텝이 있는 경우 꺼냄
        /// </summary>
        public void PopStep()
        {
            // A saved step of 0 is treated as nothing saved, so pushing while on step 0 cannot be
            // popped. After a pop, a second PopStep does nothing until PushStep is called again.
            if (prebackupstepn != 0)
            {
                // Only the current step is restored. newstep_ is left as it was, so if it differs
                // from the restored step, the loop applies it on the next iteration.
                _step = prebackupstepn;
                oldstep_ = prebackupstepo;
              
                prebackupstepn = 0;
            }
        }
        /// <summary>
        /// 현재 스텝 값
        /// </summary>
        public byte Step { get { return _step; } }

        /// <summary>
        /// 현재 스텝 값
        /// </summary>
        public byte StepValue { get { return _step; } }
        /// <summary>
        /// 현재 스텝 값을 강제로 조정
        /// </summary>
        /// <param name="step"></param>
        public void SetCurrentStep(byte step)
        {
            RaiseMessage("SM-STEP", string.Format("강제 스텝 변경 {0}->{1}", Step, step));
            // The current step is set directly, so StepChanged is not raised and StepStartTime is
            // not reset. If newstep_ differs from the new value, the loop switches to newstep_ on
            // its next pass.
            oldstep_ = Step;
             _step = step;
        }
        /// <summary>
        /// 이후 스텝 예약
        /// </summary>
        /// <param name="newstep_"></param>     
        /// <param name="force">강제 예약</param>
        /// <remarks>
        /// 강제 예약이 아닌 경우  비상정지 발생으로 인해 스탭 전환 예약이 무시 될수 있으며. 비상정지 후 변경함.
        /// 강제 예약을 하는 경우 비상정지가 무시됨
        /// </remarks>
        public void SetNewStep(byte newstep_, bool force =false)
        {
            // Reserving the step that is already current does nothing, not even a message.
            if (Step != newstep_)
            {
                if (this.newstep_ != newstep_)
                {                    
                    // While 255 is reserved, any other reservation is dropped unless it is 254 or
                    // force is true. Reserving 255 itself is never blocked by this check.
                    if((force ==false) && (this.newstep_ ==255 && newstep_ !=254))
                    {
                        RaiseMessage("SM-STEP", string.Format("비상정지가 예약되어 있으므로 이 스텝({0})은 취소 됩니다", newstep_));
                    }
                    else{
                        this.newstep_ = newstep_;
                        if (GetMsgOpt(eMsgOpt.STEPCHANGE))
                            RaiseMessage("SM-STEP",string.Format("Step Reserve {0} -> {1}", Step, this.newstep_));
                    }                   
                }
                else
                {
                    if (GetMsgOpt(eMsgOpt.STEPCHANGE))
                        RaiseMessage("SM-STEP", string.Format("Step Already Reserve {0} -> {1}", Step, this.newstep_));
                }
            }
        }

        /// <summary>
        /// 이후 스텝의 값을 Get
        /// </summary>
        public byte getNewStep { get { return newstep_; } }
        public byte getOldStep { get { return oldstep_; } }

        /// <summary>
        /// 스텝 변경 후 이벤트 발생
        /// </summary>
        protected void StepApply()
        {
            // oldstep_ holds the outgoing step. The event reports the move from that step to the
            // reserved one.
            oldstep_ = _step;
            _step = newstep_;
            if (StepChanged != null)
                StepChanged(this, new StepChangeEventArgs(oldstep_, _step));
        }
    }
}
