/*
 * Runs field calibration on an ECInstrument by sending query commands built by FieldCalCommands
 * and reading back an integer answer for each. OpenCalSession checks that the instrument is in EC
 * mode, saves its feedback type, sends DIAGMD(1) and then the FCOPN query. CloseCalSession sends
 * FCCLO and DIAGMD(0), then restores the saved feedback type. bSessionOpen makes repeated open or
 * close calls return true without contacting the instrument. Both session methods hold rwLock
 * while they talk to the instrument. BeginLoop, the three-argument RunStep and EndLoop each send
 * one step-indexed query and succeed only when it is answered with a result code of 0.
 */
using System;
using System.Windows.Forms;
using BelraBex;
using ECUtilLib;
using System.Threading;

namespace DorviDor
{
    /// <summary>
    /// This class is responsible for performing the Field calibration
    /// @version 1.0
    /// </summary>
    public class EC301CalibrationTool : LabCalibrationTool
    {
        public override bool StartCalibration()
        {
            return false;
        }

        public override bool StopCalibration()
        {
            return false;
        }

        public override void SetParameters(object param)
        {
        }

        /// <summary>
        /// Set only after the FCOPN query answers 0, and cleared by CloseCalSession.
        /// </summary>
        bool bSessionOpen = false;
        /// <summary>
        /// Waits with no timeout. Each Lock must be matched by exactly one Unlock, so both session
        /// methods call Unlock on every return path, including their exception handlers.
        /// </summary>
        void Lock()
        {
            this.rwLock.AcquireReaderLock(-1);
        }

        void Unlock()
        {
            this.rwLock.ReleaseReaderLock();
        }
        /// <summary>
        /// Shared by OpenCalSession and CloseCalSession, which both take it in reader mode through
        /// Lock and Unlock.
        /// </summary>
        ReaderWriterLock rwLock = new ReaderWriterLock();
        /// <summary>
        /// Recorded by OpenCalSession before DIAGMD(1) is sent, so that CloseCalSession can put the
        /// instrument back into the same feedback mode. It stays eUnknown until a session is
        /// opened.
        /// </summary>
        eFeedbackType FeedbackType = eFeedbackType.eUnknown;

        /// <summary>
        /// Please make sure that When the RunStep is getting over , Queries are done with responses
        /// </summary>
        public override bool RunStep(int i)
        {
            return true;
        }

        /// <summary>
        /// Returns false if the FCBEG query gets no answer within the 3000 timeout, or if it
        /// answers with any non-zero result code.
        /// </summary>
        public bool BeginLoop(int nStep) 
        {
            ECInstrument instrument = this._instrument as ECInstrument;

            int nResult = 0;
            if (!instrument.HelperQueryState(FieldCalCommands.FCBEG(nStep), out nResult, 3000) || nResult != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has the same contract as BeginLoop, but sends FCEND for the step.
        /// </summary>
        public bool EndLoop(int nStep)
        {
            ECInstrument instrument = this._instrument as ECInstrument;

            int nResult = 0;
            if (!instrument.HelperQueryState(FieldCalCommands.FCEND(nStep), out nResult, 3000) || nResult != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends FCLOP with the step index and one outer and one inner loop index, so a single call
        /// covers one loop pass. It returns false on no answer or a non-zero code.
        /// </summary>
        public bool RunStep(int nStep, int nOuterLoop, int nInLoop)
        {
            ECInstrument instrument = this._instrument as ECInstrument;

            int nResult = 0;
            // This is 3600 times the 3000 timeout passed to every other query in this class, so a
            // loop pass is allowed a much longer wait before it counts as failed.
            int nTotalTimeOut = 10800000;
            if (!instrument.HelperQueryState(FieldCalCommands.FCLOP(nStep, nOuterLoop, nInLoop), out nResult, nTotalTimeOut) || nResult != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds |outer × inner| for every step. For example, steps with (3, 4) and (2, 5) loops
        /// give 12 + 10 = 22. A step whose loop query fails contributes 0.
        /// </summary>
        public override int GetTotalCalibrationStepsCount()
        {
            try
            {
                int NCals = this.GetCalibrationStepsCount();
                int nTotalCount = 0;
                for (int i = 0; i < NCals; i++)
                {
                    int nOuterLoop = this.GetNumberOfOuterLoops(i);
                    int nInLoop = this.GetNumberOfInnerLoops(i);
                    nTotalCount += Math.Abs(nOuterLoop * nInLoop);
                }
                return nTotalCount;
            }
            catch (System.Exception )
            {
                // Any exception yields -1, which is distinct from the 0 produced when the
                // instrument is disconnected or the step-count query fails.
                return -1;
            }
        }

        /// <summary>
        /// Returns the count answered to FCLPO for step nVal. A failed query returns 0, which
        /// zeroes that step's product in GetTotalCalibrationStepsCount.
        /// </summary>
        public int GetNumberOfOuterLoops(int nVal)
        {
            ECInstrument instrument = this._instrument as ECInstrument;
            int nCount = 0;
            if (instrument.HelperQueryState(FieldCalCommands.FCLPO(nVal), out nCount, 3000))
            {
                return nCount;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Works like GetNumberOfOuterLoops, but uses FCLPI.
        /// </summary>
        public int GetNumberOfInnerLoops(int nVal)
        {
            ECInstrument instrument = this._instrument as ECInstrument;
            int nCount = 0;
            if (instrument.HelperQueryState(FieldCalCommands.FCLPI(nVal), out nCount, 3000))
            {
                return nCount;
            }
            else
            {
                return 0;
            }
        }

        public override int GetCalibrationStepsCount()
        {
            ECInstrument instrument = this._instrument as ECInstrument;
            // A missing or disconnected instrument gives 0 steps, so GetTotalCalibrationStepsCount
            // does not loop and returns 0.
            if (instrument == null || instrument.IsConnected() != true)
            {
                return 0;
            }

            try
            {
                string Answer = string.Empty;

                int nTotalCals = 0;
                if (instrument.HelperQueryState(RemoteCommands.MakeQuery(FieldCalCommands.FCCSTP), out nTotalCals, 3000))
                {
                    return nTotalCals;
                }
                else
                {
                    return 0;
                }

   
            }
            catch( System.Exception)
            {
               return 0;
            }
        }

        public override bool OpenCalSession()
        {
            // An open session returns true at once, without taking the lock or sending anything.
            if (bSessionOpen == true)
                return true;

            ECInstrument instrument = this._instrument as ECInstrument;
            if (instrument == null || instrument.IsConnected() != true)
            {
                return false;
            }

            this.Lock();

            try
            {
                string Answer = string.Empty;
                int nResult = -1;

                // The session is refused unless QueryECMode reports true. This check runs before
                // any diagnostic command is sent.
                if (instrument.QueryECMode() == false)
                {
                    this.Unlock();
                    return false;
                }

                FeedbackType = instrument.InstrumentSettings.ControlLoopSettings.feedbacktype;

                if (instrument.RunCommand(RemoteCommands.DIAGMD(1), true, 0, 3000) == false)
                {
                    this.Unlock();
                    return false;
                }

                bool bRes = instrument.HelperQueryState(RemoteCommands.MakeQuery(FieldCalCommands.FCOPN), out nResult, 3000);
                // The session counts as open only if the query is answered and its result code is
                // 0. Any other outcome leaves bSessionOpen false and returns false.
                if (bRes && nResult == 0)
                {
                    bSessionOpen = true;
                    this.Unlock();
                    return true;
                }
                this.Unlock();
                return false;
            }
            catch (System.Exception)
            {
                this.Unlock();
                return false;
            }
        }

        public override bool CloseCalSession()
        {
            // Closing when no session is open succeeds without sending anything.
            if (bSessionOpen == false)
                return true;

            ECInstrument instrument = this._instrument as ECInstrument;
            if (instrument == null || instrument.IsConnected() != true)
            {
                return false;
            }

            this.Lock();
            try
            {
                string Answer = string.Empty;
                int nResult = -1;

                bool bRes = instrument.HelperQueryState(RemoteCommands.MakeQuery(FieldCalCommands.FCCLO), out nResult, 3000);

                if (bRes && nResult == 0)
                {
                    bRes = true;
                }

                // DIAGMD(0) is sent even when FCCLO fails. The method returns false if the FCCLO
                // query is unanswered or DIAGMD(0) fails.
                if (instrument.RunCommand(RemoteCommands.DIAGMD(0), true, 0, 3000) == false)
                {
                    bRes = false;
                }

                //Restore EC Mode
                if (this.FeedbackType != eFeedbackType.eCalibrate)
                {
                    // The feedback type saved at open is reapplied unless it was eCalibrate.
                    instrument.SetECMode(FeedbackType);
                }

                // Cleared even when the close commands failed, so the next OpenCalSession runs its
                // full sequence again.
                bSessionOpen = false;
                this.Unlock();
                return bRes;
            }
            catch (System.Exception)
            {
                this.Unlock();
                return false;
            }
        }

    }
}
