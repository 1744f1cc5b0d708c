/*
 * Data-point types whose virtual Time property TimeDataPoint overrides with its own stored field.
 */
using System;

namespace BelraBex
{
  [Serializable]
  public class TimeDataPoint : LabDataPoint
  {
    private double _time;

    public override double Time
    {
      get { return _time; }
      set { _time = value; }
    }
  }

  [Serializable]
  public class LabDataPoint
  {
    public virtual double Time
    {
      get;
      set;
    }
  }
}
