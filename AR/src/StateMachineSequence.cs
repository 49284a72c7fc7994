using System;

namespace AR
{
    /// <summary>
    /// 상태진행 및 라벨을 가지는 시퀀스
    /// </summary>
    public class StateMachineSequence
    {

        /// <summary>
        /// 스테이트머신 시퀀스 생성자
        /// </summary>
        /// <param name="stepLen"></param>
        public StateMachineSequence(int stepLen = 255)
        {
            _runseq = new byte[stepLen];
            // Each slot has 255 label positions, so the label index must be between 0 and 254.
            _runseqlabel = new int[stepLen, 255];
            _runseqtime = new DateTime[stepLen];
            _runseqdata = new byte[stepLen];

            for (int i = 0; i < stepLen; i++)
            {
                _runseq[i] = 0;
                // All slot timers start at construction time, so GetTime measures from creation
                // until a slot is first set or cleared.
                _runseqtime[i] = DateTime.Now;
                _runseqdata[i] = 0;
                for (int j = 0; j < 255; j++)
                {
                    // -1 marks a label that was never set, and GoLabel refuses to jump to it.
                    _runseqlabel[i, j] = -1;
                }
            }
        }

        protected byte[] _runseq;
        protected byte[] _runseqdata;

        /// <summary>
        /// 스테이트별 라벨
        /// </summary>
        /// <remarks>step, label, value</remarks>
        protected int[,] _runseqlabel;

        protected DateTime[] _runseqtime;

        /// <summary>
        /// 주어진 인덱스를 1로 초기화
        /// </summary>
        /// <param name="idx"></param>
        public void Clear(int idx)
        {
            // Clearing resets the slot to 1, not 0, and restarts its timer.
            _runseq[idx] = 1;
            UpdateTime(idx);
        }

        /// <summary>
        /// 주어진 인덱스의 값을 Get
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public int Get(int idx = 0)
        {
            return _runseq[idx];
        }

        /// <summary>
        /// 주어진 인덱스의 값 Set
        /// </summary>
        /// <param name="idx"></param>
        /// <param name="value"></param>
        public void Set(int idx, byte value)
        {
            _runseq[idx] = value;
            UpdateTime(idx);
        }

        /// <summary>
        /// 라벨과 값을 셋
        /// </summary>
        /// <param name="idx">시퀀스 인덱스</param>
        /// <param name="label">라벨</param>
        /// <param name="value">라벨 점프시 가질 값</param>
        public void SetLabel(int idx, int label, int value = -1)
        {
            // Because -1 means "use the slot's current value", a label cannot be given -1
            // explicitly.
            if (value == -1)
                value = Get(idx);
            _runseqlabel[idx, label] = value;
        }

        /// <summary>
        /// 라벨 점프 기능
        /// </summary>
        /// <param name="idx">점프할 시퀀스 인덱스</param>
        /// <param name="label">라벨의 값으로 점프함</param>
        public void GoLabel(int idx, int label)
        {
            int nextvalue = _runseqlabel[idx, label];
            if (nextvalue < 0) throw new Exception(string.Format("GoLabel 실패 대상 값 오류 = {0},SetLabel 작업이 진행되었는지 확인 하세요", nextvalue));
            // The stored label value is cast to byte, so values above 255 wrap around. For
            // example, 300 becomes 44.
            Set(idx, (byte)(nextvalue));
        }

        /// <summary>
        /// 인덱스별 스텝을 누적시킴
        /// </summary>
        /// <param name="idx"></param>
        /// <param name="accSeq"></param>
        public void Update(int idx = 0, int accSeq = 1)
        {
            int nextStep = _runseq[idx] + accSeq;
            // The result is clamped instead of wrapped. For example, 250 + 10 gives 255, and 3 +
            // (-5) gives 0.
            if (nextStep < 0) nextStep = 0;
            if (nextStep > 255) nextStep = 255;
            _runseq[idx] = (byte)nextStep;
            // Every step move restarts the slot timer, so GetTime measures time spent in the
            // current step.
            UpdateTime(idx);
        }
        /// <summary>
        /// 모든 인덱스의 시간을 0으로 리셋함
        /// </summary>
        public void ClearTime()
        {
            for (int i = 0; i < _runseqtime.Length; i++)
                ClearTime(i);
        }

        /// <summary>
        /// 인덱스의 시간을 0으로 리셋함
        /// </summary>
        /// <param name="idx"></param>
        public void ClearTime(int idx)
        {
            _runseqtime[idx] = DateTime.Now;
        }
        /// <summary>
        /// 인덱스의 시간 Get
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public TimeSpan GetTime(int idx = 0)
        {
            // Elapsed time since the slot was last set, updated, cleared or had its time cleared.
            // SetData and AddData do not touch the timer.
            return DateTime.Now - _runseqtime[idx];
        }

        /// <summary>
        /// 인덱스별 시간 업데이트
        /// </summary>
        /// <param name="idx"></param>
        public void UpdateTime(int idx = 0)
        {
            _runseqtime[idx] = DateTime.Now;
        }

        /// <summary>
        /// 시퀀스 데이터 겟
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public int GetData(int idx)
        {
            return _runseqdata[idx];
        }
        /// <summary>
        /// 시퀀스 데이터 셋
        /// </summary>
        /// <param name="idx"></param>
        /// <param name="value"></param>
        public void SetData(int idx, byte value)
        {
            _runseqdata[idx] = value;
        }

        /// <summary>
        /// 시퀀스 데이터를 초기화
        /// </summary>
        /// <param name="idx"></param>
        /// <param name="initvalue"></param>
        public void ClearData(int idx,byte initvalue=0)
        {
            SetData(idx, initvalue);
        }
        /// <summary>
        /// 시퀀스 데이터를 축적 시킴
        /// </summary>
        /// <param name="idx"></param>
        /// <param name="value"></param>
        public void AddData(int idx, byte value = 1)
        {
            // Byte addition wraps without clamping. For example, 250 + 10 stores 4.
            _runseqdata[idx] += value;
        }
    }
}
