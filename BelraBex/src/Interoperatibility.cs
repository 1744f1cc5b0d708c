/*
 * Declares enums for an observable's physical quantity, its data origin, its active state and its
 * plot axis. Each enum has a few real members and many extra names set equal to them, so any of
 * those names parses and converts to the same value. Because the extra names share values, a
 * switch cannot list two names of one member as separate cases, and Enum.ToString on such a value
 * may return any of the names that share it.
 */
namespace BelraBex
{
    #region type of observable class
    // type of an obeservable to gather measured or simulated data
	public enum ObservableType 
	{ Potential,        Current, 
 	Time,               Area, 
 	VRate,              ARate, 
	Temperature,        Frequency, 
	Resistance,         Phase,  
	State,              StateBit, 
	Numeric,            Pressure,
	/// <summary>
	/// The values count up from Potential = 0, so UserDefined is 14 and None is 15; the extra names
	/// below all take explicit values and leave this numbering unchanged.
	/// </summary>
	UserDefined, None,
	// other names the parts use, joined by the units passed with them
	POTENTIOSTAT = Potential, Voltage = Potential, eVoltage = Potential, ePotential = Potential,
	ePotentialObservable = Potential, eVoltageObservable = Potential, potential = Potential,
	SCALAR = Potential, eOutput = Potential, eX = Potential, eTIME_VARYING = Potential,
	GALVANOSTAT = Current, eCurrent = Current, eCURRENT = Current, eCurrentObservable = Current,
	current = Current, VECTOR = Current, eInput = Current, eY = Current,
	TIME = Time, eTime = Time, eTIME = Time, time = Time, generalTime = Time, Vector2 = Time,
	TEMPERATURE = Temperature, eTemperature = Temperature, eTEMPERATURE = Temperature,
	frequency = Frequency, spectroFrequency = Frequency, SystemFrequency = Frequency,
	resistance = Resistance, resistanceZ = Resistance,
	phaseAngle = Phase, SystemPhase = Phase,
	/// <summary>
	/// Rundata maps to State (10), not to StateBit.
	/// </summary>
	Rundata = State};

    // info type : measured, calculated etc
    // actually axis parameters
    public enum ObservableInfoType{ Measured, Calculated, Sampled, UserDefined,
        // other names the parts use, joined by their role
        ORIGINAL = Measured, Observable = Measured, RawObservable = Measured, Simple = Measured,
        /// <summary>
        /// eNONE maps to Measured (0), so a "none" info type reads back as Measured and not as a
        /// separate value.
        /// </summary>
        eTimeHistory = Measured, eNONE = Measured,
        CALCULATED = Calculated, CALCULATED_MULTIPLE_DATA = Calculated, EXPERIMENT_CALCULATED = Calculated,
        eCalculated = Calculated, eCalculatedForm = Calculated, ProcessedObservable = Calculated,
        eParameter = Calculated, eParameterValue = Calculated, eDefault = Calculated, eStandShow = Calculated,
        List = Calculated, List2 = Calculated,
        SAMPLED_ARRAY = Sampled, eSampled = Sampled, eSampledForm = Sampled, ePulse = Sampled, eMeasurement = Sampled,
        Field = UserDefined };

    // observable state : active, not active; a selectable visible observable (eSelectable | eVisible) is active
    public enum ObservableState { Active = 0, NotActive = 1,
        /// <summary>
        /// With Active = 0, eSelectable | eVisible is 0 | 0 = 0, which is Active, as the comment
        /// above says; eUnknown and eNo also land on Active.
        /// </summary>
        ACTIVE = Active, eActive = Active, Visible = Active, eVisible = Active, Selected = Active,
        eEnabled = Active, Write = Active, Normal = Active, Initial = Active, eNominal = Active,
        eCOMPUTED = Active, eRequestFromInstrument = Active, eUnknown = Active, eNo = Active,
        Idle = Active, Dependent = Active, State_1 = Active,
        INACTIVE = NotActive, eInactive = NotActive, Invisible = NotActive, Disable = NotActive,
        Disabled = NotActive, OFF = NotActive, Read = NotActive, eEXTERNAL = NotActive,
        Empty = NotActive, State_2 = NotActive,
        eSelectable = Active };

    /// <summary>
    /// DefaultType = 0, Absciss = 1, LeftOrdinate = 2, RightOrdinate = 3. eX and time here are
    /// AxisType names and differ from the ObservableType names that are spelled the same.
    /// </summary>
    public enum AxisType { DefaultType, Absciss, LeftOrdinate, RightOrdinate,
        X_AXIS = Absciss, X = Absciss, x = Absciss, eX = Absciss, BottomX = Absciss, eBottom = Absciss,
        TimeAxis = Absciss, time = Absciss, z = Absciss,
        Y_AXIS = LeftOrdinate, FIRST_AXIS = LeftOrdinate, LHS = LeftOrdinate, Left = LeftOrdinate,
        LeftAxis = LeftOrdinate, leftAxis = LeftOrdinate, eLeft = LeftOrdinate, eLeft01 = LeftOrdinate,
        eLeft02 = LeftOrdinate, UpperLeftY = LeftOrdinate, LowerleftY = LeftOrdinate, y = LeftOrdinate,
        y1Axis = LeftOrdinate, primary = LeftOrdinate, eDependent = LeftOrdinate, eLinear = LeftOrdinate,
        kAxisType_Linear = LeftOrdinate,
        SECOND_AXIS = RightOrdinate, RightAxis = RightOrdinate, rightAxis = RightOrdinate, eRight = RightOrdinate,
        eRight01 = RightOrdinate, secondary = RightOrdinate, y2 = RightOrdinate, eTop = RightOrdinate,
        arc = RightOrdinate,
        /// <summary>
        /// None is 0, the same as DefaultType, so default(AxisType) reads as either name.
        /// </summary>
        None = DefaultType };
    #endregion
}
