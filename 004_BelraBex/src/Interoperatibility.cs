namespace BelraBex
{
    #region type of observable class
    // type of an obeservable to gather measured or simulated data
	public enum ObservableType 
	{ Potential,        Current, 
 	/// <summary>
 	/// Enum members pair left to right in declaration order, so inserting one shifts the numeric
 	/// value of every later member.
 	/// </summary>
 	Time,               Area, 
 	VRate,              ARate, 
	Temperature,        Frequency, 
	Resistance,         Phase,  
	State,              StateBit, 
	Numeric,            Pressure,
	UserDefined, None};

    // info type : measured, calculated etc
    // actually axis parameters
    public enum ObservableInfoType{ Measured, Calculated, Sampled, UserDefined };

    // observable state : active, not active
    public enum ObservableState { Active, NotActive };

    public enum AxisType { DefaultType, Absciss, LeftOrdinate, RightOrdinate };
    #endregion
}
