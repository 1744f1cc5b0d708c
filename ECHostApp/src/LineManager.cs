/*
 * Maps each observable's short name to a SmartLine that wraps one series of a TChart, so a
 * LabAction's observables can be drawn as chart lines. Init binds the names to the chart's series,
 * either by laying them out fresh or from saved positions, and pads the chart with hidden series
 * when it has too few. UpdateChart then turns each line on or off and picks its vertical axis from
 * the observable's state. Persistence writes only name-to-series-position pairs, which the
 * deserialization constructor turns into indexDictionary for the next Init call. Update reconciles
 * the map with a changed observable list, removing and adding chart series to match.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Steema.TeeChart;
using Steema.TeeChart.Styles;
using BelraBex;
using Steema.TeeChart.Tools;

namespace ECHostApp
{
    [Serializable]
    public class LineManager : ISerializable
    {
        /// <summary>
        /// Keyed by observable short name. The integer indexer and GetNameList walk it in
        /// enumeration order, so their positions are entry positions, not series indexes.
        /// </summary>
        Dictionary<string, SmartLine> dictionary;
        /// <summary>
        /// Filled only by the deserialization constructor. When it is present and non-empty, Init
        /// reattaches each name to its saved series position instead of computing a layout.
        /// </summary>
        Dictionary<string, int> indexDictionary;
        TChart _tchart;
        LabAction _action;
        public LabAction Action
        {
            get { return _action; }
            set { _action = value; }
        }
        List<int> indexList;
        public LineManager()
        {
            dictionary = new Dictionary<string, SmartLine>();
        }

        /// <summary>
        /// nameList and indexList are parallel lists, so entry i of one pairs with entry i of the
        /// other. The chart and action are not restored here and the line map starts empty, so Init
        /// must run before the manager is used.
        /// </summary>
        protected LineManager(SerializationInfo info, StreamingContext context)
        {
          List<string> nameList = (List<string>)info.GetValue("nameList", typeof(List<string>));            
          List<int> indexList = (List<int>)info.GetValue("indexList", typeof(List<int>));
          indexDictionary = new Dictionary<string, int>();
          for (int i = 0; i < nameList.Count; i++)
          {
              indexDictionary.Add(nameList[i], indexList[i]);
          }
          dictionary = new Dictionary<string, SmartLine>();
        }

        /// <summary>
        /// Uses dictionary.Add, so calling Init a second time without emptying the map throws on
        /// the first repeated name.
        /// </summary>
        public void Init(TChart tchart, LabAction action)
        {
            _tchart = tchart;
            _action = action;
            List<ObservableInfo> list = action.getObservableInfoList();
            if (list == null) return;
            // Fresh layout: OFF observables take the leading series in list order, and all others
            // follow after them. For example, states [ON, OFF, ON] give inactiveCount 1, so the
            // OFF one gets series 0 and the two ON ones get series 1 and 2.
            if (indexDictionary == null || indexDictionary.Count == 0)
            {
                int inactiveCount = 0;
                foreach (ObservableInfo info in list)
                {
                    if (info.ActiveState == ObservableState.OFF)
                        inactiveCount++;
                }

                int leftIndex = 0;
                int rightIndex = 0;
                // Pads the chart so every observable has a series to bind to. For example, 5
                // observables and 3 series create 2 hidden, inactive lines, with line types 0 and
                // 1, at positions 3 and 4.
                if (tchart.Series.Count < list.Count)
                {
                    int missingCount = list.Count - tchart.Series.Count;
                    for (int i = 0; i < missingCount; i++)
                    {
                        SmartLine sLine2 = new SmartLine(LabActionChartManager.MakeLine((LabActionChartManager.StandardLineTypes)i, null));
                        sLine2.Line.Active = false;
                        sLine2.Line.Visible = false;
                        tchart.Series.Add(sLine2.Line);
                    }
                }
                foreach (ObservableInfo info in list)
                {
                    SmartLine sLine;
                    if (info.ActiveState == ObservableState.OFF)
                    {
                        sLine = new SmartLine(tchart.Series[rightIndex] as Line);
                        rightIndex++;
                    }
                    else
                    {
                        sLine = new SmartLine(tchart.Series[inactiveCount + leftIndex] as Line);
                        leftIndex++;
                    }
                    dictionary.Add(info.ShortName, sLine);
                }
            }
            else
            {
                // Restored layout: each observable takes the series at its saved position. A short
                // name that was not saved makes the lookup throw KeyNotFoundException.
                foreach (ObservableInfo info in list)
                {
                    SmartLine sLine = new SmartLine(tchart.Series[indexDictionary[info.ShortName]] as Line);
                    dictionary.Add(info.ShortName, sLine);
                }
            }
        }

        /// <summary>
        /// Each known observable is first deactivated. It is switched back on only if it is not
        /// Disabled and its axis type is left or right, and that type also picks the vertical axis.
        /// Names missing from the map are ignored.
        /// </summary>
        public void UpdateChart(LabAction action, TChart tChart1)
        {
            if (action == null) return;
            List<ObservableInfo> listObservableInfo = action.getObservableInfoList();
            if (listObservableInfo == null) return;
            foreach (ObservableInfo info in listObservableInfo)
            {
                if (dictionary.ContainsKey(info.ShortName))
                {
                    dictionary[info.ShortName].Active = false;
                    if (info.ActiveState != ObservableState.Disabled)
                    {
                        if (info.AType == AxisType.leftAxis)
                        {
                            dictionary[info.ShortName].Active = true;
                            dictionary[info.ShortName].VertAxis = VerticalAxis.Left;
                        }
                        if (info.AType == AxisType.rightAxis)
                        {
                            dictionary[info.ShortName].Active = true;
                            dictionary[info.ShortName].VertAxis = VerticalAxis.Right;
                        }
                    }
                }
            }
        }

        #region ISerializable Members
        /// <summary>
        /// For each entry, searches the chart's series by reference for its line and records that
        /// position, or -1 if it is not found. This reads _tchart, so Init must have run first.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            List<string> nameList = new List<string>();
            List<int> indexList = new List<int>();
            foreach (KeyValuePair<string, SmartLine> pair in dictionary)
            {
                SmartLine sLine = pair.Value;
                int i = -1;
                for (int j = 0; j < _tchart.Series.Count; j++)
                {
                    Line l = (Line)_tchart.Series[j];
                    if (l == sLine.Line)
                    {
                        i = j;
                        break;
                    }
                }

                nameList.Add(pair.Key);
                indexList.Add(i);
            }
            info.AddValue("nameList", nameList);
            info.AddValue("indexList", indexList);
        }
        #endregion

        public List<string> GetNameList()
        {
            List<string> list = new List<string>();
            foreach (KeyValuePair<string, SmartLine> pair in dictionary)
            {
                list.Add(pair.Key);
            }
            return list;
        }

        /// <summary>
        /// The line starts inactive and is not added to the chart's series. Adding a name that
        /// already exists throws.
        /// </summary>
        public void AddLine(string name, BaseLine l)
        {
            SmartLine sLine = new SmartLine(l);
            sLine.Active = false;
            dictionary.Add(name, sLine);
        }

        /// <summary>
        /// Calls Clear on each non-null entry; the names and their lines stay in the map.
        /// </summary>
        public void ClearLines()
        {
            foreach (KeyValuePair<string, SmartLine> pair in dictionary)
            {
                if(dictionary.ContainsKey(pair.Key) && dictionary[pair.Key] !=null)
                    dictionary[pair.Key].Clear();
            }
        }

        public void DeactivateLines()
        {
            foreach (KeyValuePair<string, SmartLine> pair in dictionary)
            {
                dictionary[pair.Key].Active = false;
            }
        }
        public int Count { get { return dictionary.Count; } }
        /// <summary>
        /// Walks the map in enumeration order on each access. An index past the end makes get
        /// return null and set do nothing.
        /// </summary>
        public BaseLine this[int index]
        {
            get{
                int i = 0;
                foreach(KeyValuePair<string, SmartLine> pair in dictionary)
                {
                    if (i == index)
                        return dictionary[pair.Key].Line;
                    i++;
                }
                return null;
            }
            set
            {
                int i = 0;
                foreach (KeyValuePair<string, SmartLine> pair in dictionary)
                {
                    if (i == index)
                    {
                        dictionary[pair.Key].Line = value;
                        break;
                    }
                    i++;
                }
            }
        }

        public void PopulateIndexes(List<ObservableInfo> list)
        {
            DeactivateLines();
        }

        /// <summary>
        /// Only drops the map entry; the line's series stays on the chart, unlike the removal in
        /// Update.
        /// </summary>
        public bool RemoveObservable(string name)
        {
            if (!dictionary.ContainsKey(name)) return false;
            return dictionary.Remove(name);
        }

        public SmartLine getLineFromObservable(string name)
        {
            if( !dictionary.ContainsKey(name) ) return null;
            return dictionary[name];
        }

        /// <summary>
        /// First drops entries, and their chart series, whose names no longer appear in the
        /// action's list. Then it creates a line and a new series for each Field observable that
        /// has no entry yet.
        /// </summary>
        public void Update(LabAction action)
        {
            List<ObservableInfo> list = action.getObservableInfoList();
            List<string> nameToRemove = new List<string>();
            foreach (KeyValuePair<string, SmartLine> pair in dictionary)
            {
                ObservableInfo info = list.Find(p => p.ShortName == pair.Key);
                if (info == null)
                    nameToRemove.Add(pair.Key);
            }

            // Removal runs after the foreach because changing a Dictionary while enumerating it
            // throws InvalidOperationException.
            for (int i = 0; i < nameToRemove.Count; i++)
            {
                BaseLine line = (BaseLine)getLineFromObservable(nameToRemove[i]);
                _tchart.Series.Remove(line);
                dictionary.Remove(nameToRemove[i]);
            }
            nameToRemove.Clear();
            int index = 0;
            foreach (ObservableInfo info in list)
            {
                // The counter is raised before use and counts every observable, not only Fields.
                // So a Field in third place in the list gets line type 3.
                index++;
                if (info.ObservableInfoType == ObservableInfoType.Field)
                {
                    if (!dictionary.ContainsKey(info.ShortName))
                    {
                        SmartLine sLine = new SmartLine(LabActionChartManager.MakeLine((LabActionChartManager.StandardLineTypes)index, null));
                        dictionary.Add(info.ShortName, sLine);

                        // The new series is appended at the end of the chart, after all existing
                        // series.
                        _tchart.Series.Add(sLine.Line);
                    }
                }
            }
        }
    }
}
