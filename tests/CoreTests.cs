/*
 * Checks the shared library without any device: the expression parser, observables that carry
 * their units, a fixed-size ring buffer, LabData storage and lookup by index or time, round trips
 * through Utils.DeepClone, and a property edit made through the ObservableEditor dialog. Each test
 * builds its own objects, so no test depends on another's state.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using BelraBex;
using DorviDor;
using ECUtilLib;
using Xunit;

namespace Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Puts the parser in Calculate mode, hands it the whole line and returns Analyze's value
        /// together with its success flag and error text. The value is returned even when ok is
        /// false.
        /// </summary>
        static double Evaluate(string line, out bool ok, out string error)
        {
            CParser parser = new CParser();
            parser.Mode = CParser.eMode.Calculate;
            parser.Line = line;
            double value;
            ok = parser.Analyze(out value);
            error = parser.Error;
            return value;
        }

        [Fact]
        public void ParserEvaluatesExpressions()
        {
            bool ok;
            string error;
            // The 9 compares to nine decimal places. The cases check precedence (2+3*4 is 14, not
            // 20), left associativity of minus (8-3-2 is 3, not 7), parentheses, and functions
            // with one and with two arguments.
            Assert.Equal(14.0, Evaluate("2+3*4", out ok, out error), 9);
            Assert.True(ok);
            Assert.Equal(3.0, Evaluate("8-3-2", out ok, out error), 9);
            Assert.Equal(20.0, Evaluate("(2+3)*4", out ok, out error), 9);
            Assert.Equal(5.0, Evaluate("SQRT(16)+1", out ok, out error), 9);
            Assert.Equal(8.0, Evaluate("POW(2,3)", out ok, out error), 9);
        }

        [Fact]
        public void ParserReportsSyntaxErrors()
        {
            bool ok;
            string error;
            // An unclosed parenthesis must fail and leave error text.
            Evaluate("(2+3", out ok, out error);
            Assert.False(ok);
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void ObservablesConvertUnitsAndKeepTheirType()
        {
            // 1.5 V reads as 1500 mV, 2 hr as 120 min and 1 cm² as 100 mm². The clone keeps both
            // the value (2 hr is 7200 s) and the Time type.
            VoltageObservable v = new VoltageObservable(1.5, VoltageUnits.V);
            Assert.Equal(1500.0, v.getValue(VoltageUnits.mV), 9);
            TimeObservable t = new TimeObservable(2, TimeUnits.hr);
            Assert.Equal(120.0, t.getValue(TimeUnits.min), 9);
            Assert.Equal(100.0, new AreaObservable(1, AreaUnits.sqcm).getValue(AreaUnits.sqmm), 9);
            TimeObservable copy = (TimeObservable)t.Clone();
            Assert.Equal(7200.0, copy.getValue(TimeUnits.sec), 9);
            Assert.Equal(ObservableType.Time, copy.Type);

            CurrentObservable sum = new CurrentObservable(1, CurrentUnits.A);
            // Add converts its operand: 1 A plus 500 mA is 1.5 A. Adding a voltage to a current
            // must throw.
            sum.Add(new CurrentObservable(500, CurrentUnits.mA));
            Assert.Equal(1.5, sum.getValue(CurrentUnits.A), 9);
            Assert.ThrowsAny<Exception>(() => sum.Add(new VoltageObservable(1, VoltageUnits.V)));
        }

        [Fact]
        public void RingBufferKeepsItsNewestEntries()
        {
            // With capacity 3, enqueuing 1 to 5 drops 1 and 2, so ToArray and index 0 both start
            // at 3. Data is the backing array; GetStartIndex points at the oldest entry (3) and
            // GetStopIndex at the newest (5). After Clear, GetStopIndex is -1.
            ListQueue<int> queue = new ListQueue<int>(3);
            for (int i = 1; i <= 5; i++)
            {
                queue.Enqueue(i);
            }
            Assert.Equal(new[] { 3, 4, 5 }, queue.ToArray());
            Assert.Equal(3, queue[0]);
            Assert.Equal(5, queue.Data[queue.GetStopIndex()]);
            Assert.Equal(3, queue.Data[queue.GetStartIndex()]);
            queue.Clear();
            Assert.Equal(-1, queue.GetStopIndex());
        }

        [Fact]
        public void LabDataSurvivesABinaryRoundTrip()
        {
            LabData data = new LabData(null);
            // Storage is created per tag before storing. A string column is refused, and
            // CreateObservableStorage returns false for it.
            Assert.True(data.CreateObservableStorage(new ObservableInfo(ObservableTag.T, ObservableType.Time, TimeUnits.usec), typeof(double)));
            Assert.True(data.CreateObservableStorage(new ObservableInfo("E", ObservableType.Potential, VoltageUnits.V), typeof(double)));
            Assert.False(data.CreateObservableStorage(new ObservableInfo("X", ObservableType.Potential, VoltageUnits.V), typeof(string)));
            for (int i = 0; i < 3; i++)
            {
                // T is stored in seconds into storage declared in µs, so a lookup by time has to
                // convert units.
                data.StoreObservable(new TimeObservable(ObservableTag.T, i, TimeUnits.sec));
                data.StoreObservable(new VoltageObservable("E", 0.1 * i, VoltageUnits.V));
            }

            LabData copy = Utils.DeepClone(data);

            Assert.Equal(3, copy.GetObservableList("E").Count);
            // Index 2 gives 0.2 V, and the time 2 s finds the same point as 200 mV. An unknown tag
            // yields null rather than an exception.
            Assert.Equal(0.2, copy.getObservable("E", 2).getValue(VoltageUnits.V), 9);
            Assert.Equal(200.0, copy.getObservable("E", new TimeObservable(2, TimeUnits.sec)).getValue(VoltageUnits.mV), 6);
            Assert.Null(copy.GetObservableList("missing"));
        }

        [Fact]
        public void LabDataFindsASinglePointByItsTime()
        {
            LabData data = new LabData(null);
            data.CreateObservableStorage(new ObservableInfo(ObservableTag.T, ObservableType.Time, TimeUnits.usec), typeof(double));
            data.CreateObservableStorage(new ObservableInfo("I", ObservableType.Current, CurrentUnits.A), typeof(double));
            data.StoreObservable(new TimeObservable(ObservableTag.T, 5, TimeUnits.msec));
            data.StoreObservable(new CurrentObservable("I", 2, CurrentUnits.mA));
            // A list with one point, found by its exact time of 5 ms.
            Assert.Equal(2.0, data.getObservable("I", new TimeObservable(5, TimeUnits.msec)).getValue(CurrentUnits.mA), 9);
        }

        [Fact]
        public void LabDataFindsPointsByTimeOnceItsBufferWrapsAndHoursApart()
        {
            LabData data = new LabData(null);
            data.CreateObservableStorage(new ObservableInfo(ObservableTag.T, ObservableType.Time, TimeUnits.usec), typeof(double));
            // After 500010 entries, the last one (500009 ms) is still found by its exact time.
            // 500009.5 ms lies between points and returns null, so the lookup is exact, not
            // nearest.
            for (int i = 0; i < 500010; i++)
            {
                data.StoreObservable(new TimeObservable(ObservableTag.T, i, TimeUnits.msec));
            }
            Assert.Equal(500009.0, data.getObservable(ObservableTag.T, new TimeObservable(500009, TimeUnits.msec)).getValue(TimeUnits.msec), 6);
            Assert.Null(data.getObservable(ObservableTag.T, new TimeObservable(500009.5, TimeUnits.msec)));

            // Sampled values are stored with their own time, passed as the second argument. Two
            // points 60 min apart: the lookup at 60 min returns 2 mV.
            ObservableInfo sampled = new ObservableInfo("E_SAMPLED", ObservableType.Potential, VoltageUnits.mV) { ObservableInfoType = ObservableInfoType.Sampled };
            data.CreateObservableStorage(sampled, typeof(double));
            data.StoreObservable(new VoltageObservable("E_SAMPLED", 1, VoltageUnits.mV), new TimeObservable(0, TimeUnits.sec));
            data.StoreObservable(new VoltageObservable("E_SAMPLED", 2, VoltageUnits.mV), new TimeObservable(60, TimeUnits.min));
            Assert.Equal(2.0, data.getObservable("E_SAMPLED", new TimeObservable(60, TimeUnits.min)).getValue(VoltageUnits.mV), 9);
        }

        [Fact]
        public void ControlKeepsItsActionsThroughARoundTrip()
        {
            LabControl control = new LabControl();
            control.AddAction(new NullLubAction());
            // The copy keeps its one action and can still take another.
            LabControl copy = Utils.DeepClone(control);
            Assert.Single(copy.ECActions);
            copy.AddAction(new NullLubAction());
            Assert.Equal(2, copy.ECActions.Count);
        }

        [Fact]
        public void PropertyGridEditsAPotentialThroughItsEditorAndSetter()
        {
            // The E2 editor opens a modal dialog, so EditValue blocks. A WinForms Timer ticks
            // every 100 ms on the same thread's message loop, finds the ObservableEditor among the
            // open forms, types 500, picks mV and clicks OK. The return ends the search after the
            // first match.
            ECCv cv = new ECCv();
            PropertyDescriptor e2 = TypeDescriptor.GetProperties(cv)["E2"];
            UITypeEditor editor = (UITypeEditor)e2.GetEditor(typeof(UITypeEditor));
            // As the user does in the open dialog: 500, mV, OK.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (!(f is ObservableEditor))
                        continue;
                    // Controls are reached by position: 0 is the value text, 1 the units combo and
                    // 2 the button.
                    f.Controls[0].Text = "500";
                    ComboBox units = (ComboBox)f.Controls[1];
                    units.SelectedIndex = units.FindStringExact("mV");
                    ((Button)f.Controls[2]).PerformClick();
                    return;
                }
            };
            timer.Start();
            // The editor's result goes in through SetValue, so the property's own setter runs.
            e2.SetValue(cv, editor.EditValue(null, null, e2.GetValue(cv)));
            timer.Dispose();
            // The converter renders the value with its unit in brackets. After the edit, Duration
            // reads 10 s.
            Assert.Equal("500 (mV)", e2.Converter.ConvertToString(cv.E2));
            Assert.Equal(10.0, cv.Duration.getValue(TimeUnits.sec), 9);
        }
    }
}
