/*
 * Maps a project action to its chart: the project keeps the root of a tree of STreeNode entries
 * and a BackgroundWorker that counts as running while busy. Redisplay searches the tree
 * depth-first for the node holding the action and hands work back to that node's chart thread when
 * needed. It then updates the action's lines and, if asked, refills them from the step's stored
 * data under the step's lock. UpdateParentControl first rebuilds the node's lines from the action,
 * then redisplays without reloading data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows.Forms;
using BelraBex;

namespace ECHostApp
{
    /// <summary>
    /// The project: the root of the node tree. Its instrument list is shared by every action, and
    /// it redraws an action's lines when the action asks.
    /// </summary>
    [Serializable]
    public class ECPrjct : LabProject
    {
        private STreeNode _root;
        private BackgroundWorker _runner;

        public ECPrjct()
        {
            _title = "Project";
            _instrumentList = new List<LabInstrument>();
        }

        /// <summary>
        /// After the base constructor runs, the instrument list is replaced with a new empty list,
        /// so a deserialized project starts with no instruments here.
        /// </summary>
        protected ECPrjct(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            _instrumentList = new List<LabInstrument>();
        }

        [Browsable(false)]
        public STreeNode Root
        {
            get { return _root; }
            set { _root = value; }
        }

        [Browsable(false)]
        public BackgroundWorker Runner
        {
            get { return _runner; }
            set { _runner = value; }
        }

        public override bool IsRunning()
        {
            // With no runner assigned this is false.
            return _runner != null && _runner.IsBusy;
        }

        /// <summary>
        /// Shows the action's lines on their axes and, with bData, draws its stored data again.
        /// </summary>
        public override void Redisplay(LabAction action, bool bData = true)
        {
            STreeNode node = FindNode(_root, action);
            if (node == null || node.lineManager == null)
            {
                return;
            }
            // BeginInvoke queues the same call on the chart's thread and returns at once, so the
            // caller does not wait for the redraw.
            if (node.TChart1.InvokeRequired)
            {
                node.TChart1.BeginInvoke(new MethodInvoker(() => Redisplay(action, bData)));
                return;
            }
            node.lineManager.UpdateChart(action, node.TChart1);
            IStep step = action as IStep;
            if (bData && step != null && action.getObservableInfoList() != null)
            {
                // Lines are emptied before refilling so the stored points are not added a second
                // time.
                node.lineManager.ClearLines();
                step.LockStepData();
                foreach (ObservableInfo info in action.getObservableInfoList())
                {
                    SmartLine line = node.lineManager.getLineFromObservable(info.ShortName);
                    List<LabObservable> values = step.getObservableList(info);
                    List<LabObservable> times = step.getTimeStampList(info);
                    // Points are paired by index up to the shorter list: 5 values and 3 timestamps
                    // add 3 points. A missing line or null list adds none.
                    for (int i = 0; line != null && values != null && times != null && i < Math.Min(values.Count, times.Count); i++)
                    {
                        line.Add(times[i].Value, values[i].Value);
                    }
                }
                step.UnlockStepData();
            }
            node.TChart1.Invalidate();
        }

        /// <summary>
        /// The action's observables changed: lines follow its list.
        /// </summary>
        protected override void UpdateParentControl(LabAction action)
        {
            STreeNode node = FindNode(_root, action);
            if (node != null && node.lineManager != null)
            {
                node.lineManager.Update(action);
            }
            // False here means the lines are rearranged but their points are not reloaded.
            Redisplay(action, false);
        }

        /// <summary>
        /// Pre-order search returning the first node whose action matches; a null subtree yields
        /// null.
        /// </summary>
        private static STreeNode FindNode(STreeNode node, LabAction action)
        {
            if (node == null || node.action == action)
            {
                return node;
            }
            foreach (STreeNode child in node.Nodes)
            {
                STreeNode found = FindNode(child, action);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
