/*
 * Holds the positive-feedback fraction for an instrument's IR compensation, together with two
 * read-only text rows derived from it: the name of the current I/V resistor, and Ru, the resistor
 * value times the fraction. Setting the fraction sends it to the instrument when the parent is not
 * in local mode. It also recomputes the text rows whenever the parent's current range index is
 * non-negative. A nested table maps range indexes to resistor names and ohm values.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using BelraBex;

namespace DorviDor
{
	[Serializable(), TypeConverter(typeof(PositiveFeedbackConverter))]
	public class PositiveFeedbackSettings : CSettings
	{
		private const double RU_Resolution = 0.0007326;

		private float _positiveFeedback;
		private ECInstrumentSettings _parent;
		private string _strIVResistor;
		private string _strRU;
		public PositiveFeedbackSettings()
		{
		}
		public PositiveFeedbackSettings(ECInstrumentSettings parent)
		{
			_parent = parent;
		}
		public void SetParent(ECInstrumentSettings parent)
		{
			_parent = parent;
		}
		/// <summary>
		/// Restores the fraction and both text rows as stored, without recomputing them. The parent
		/// is null until SetParent is called.
		/// </summary>
		protected PositiveFeedbackSettings(SerializationInfo info, StreamingContext context)
		{
			_positiveFeedback = (float)info.GetValue("positiveFeedback", typeof(float));
			_strIVResistor = (string)info.GetValue("strIVResistor", typeof(string));
			_strRU = (string)info.GetValue("strRU", typeof(string));
		}
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("positiveFeedback", _positiveFeedback);
			info.AddValue("strIVResistor", _strIVResistor);
			info.AddValue("strRU", _strRU);
		}
		/// <summary>
		/// Writes the stored fraction into the PositiveFeedback property of the instrument's own
		/// settings tree rather than calling SetPFBack directly. Returns false only if that
		/// assignment throws, and true when there is no parent or instrument.
		/// </summary>
		public bool UpdateInstrument()
		{
			bool bOk = true;
			try  
			{
				if (_parent != null && _parent.Instrument != null)
				{
					_parent.Instrument.InstrumentSettings.IRCompensationSettings.
						PositiveFeedbackSettings.PositiveFeedback = _positiveFeedback;
				}
			}
			catch(Exception) 
			{
				bOk = false;
			}
			return bOk;
		}
		[Browsable(true),
		RangeValidation(0, 3),
		RefreshProperties(RefreshProperties.All),
		Description("Positive Feedback fraction of full scale (0-3)"),
		DisplayName("Feedback")]
		public float PositiveFeedback
		{
			get {
				return _positiveFeedback;
			}
			// Nothing here clamps the value; the 0 to 3 range is only declared by the attribute.
			set {
				_positiveFeedback = value;
				if (_parent != null && !_parent.BLocal && _parent.Instrument != null)
				{
					_parent.Instrument.SetPFBack(_positiveFeedback);
				}
				// The range index goes straight into the ten-entry table, so an index of 10 or
				// more throws out of this setter. For example, index 3 (1 kOhm, value 1000) with a
				// fraction of 0.5 gives STRRU "500.00" in the two-decimal fixed-point form that
				// "F" yields under common cultures.
				if (_parent != null && _parent.currentRangeIndex >= 0 && _parent.Instrument != null)
				{
					int offset = _parent.Instrument.InstrumentSettings.CurrentRangeConverter.OffsetIndex;
					STRIVResistor = IVResistorTable.getTables()[_parent.currentRangeIndex].name;
					int ru_intermidiate = (int)((_positiveFeedback / RU_Resolution) + 0.5);
					double Ru = ru_intermidiate * (RU_Resolution * IVResistorTable.getTables()[_parent.currentRangeIndex].value);
					STRRU = (IVResistorTable.getTables()[_parent.currentRangeIndex].value * _positiveFeedback).ToString("F");
				}
			}
		}
		[RefreshProperties(RefreshProperties.All),
			ReadOnly(true),
			Description("I/V Resistor"),
			DisplayName("I/V Resistor"),
			Browsable(true)]
		public string STRIVResistor
		{
			get {
				return _strIVResistor;
			}
			set {
				_strIVResistor = value;
			}
		}
		[Description("Ru(Ohms"),
		ReadOnly(true),
		Browsable(true),
		DisplayName("Ru (ohms)"),
		RefreshProperties(RefreshProperties.All)]
		public string STRRU
		{
			get {
				return _strRU;
			}
			set {
				_strRU = value;
			}
		}

		/// <summary>
		/// Property grid rows use the converter's empty string instead, so this placeholder shows
		/// only where the object is turned into a string directly.
		/// </summary>
		public override string ToString()
		{
			return "(...)";
		}
		private class PositiveFeedbackConverter : ExpandableObjectConverter
		{
			public override bool CanConvertTo(ITypeDescriptorContext context,  Type destinationType) 
			{
				if(destinationType == typeof(PositiveFeedbackSettings))
					return true;
				return base.CanConvertTo (context, destinationType);
			}
			public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture,  Object value, Type destinationType) 
			{
				if(destinationType == typeof(string) && value is PositiveFeedbackSettings)
				{
					return string.Empty;
				}
				return base.ConvertTo(context, culture, value, destinationType);
			}
		}

		/// <summary>
		/// Holds ten decade entries from 1 ohm to 1e9 ohms, in the order indexed by the parent's
		/// current range index.
		/// </summary>
		public class IVResistorTable
		{
			public struct  info
			{
				public string name;
				public double value;
				public info(string _name, float _value)
				{
					name = _name;
					value = _value;
				}
			};
			private static PositiveFeedbackSettings.IVResistorTable.info[] _tables = 
			{
				new PositiveFeedbackSettings.IVResistorTable.info("1 Ohm",1),
				new PositiveFeedbackSettings.IVResistorTable.info("10 Ohm",10),
				new PositiveFeedbackSettings.IVResistorTable.info("100 Ohm",100),
				new PositiveFeedbackSettings.IVResistorTable.info("1 kOhm",1000),
				new PositiveFeedbackSettings.IVResistorTable.info("10 kOhm",10000),
				new PositiveFeedbackSettings.IVResistorTable.info("100 kOhm",100000),
				new PositiveFeedbackSettings.IVResistorTable.info("1 MOhm",1e6f),
				new PositiveFeedbackSettings.IVResistorTable.info("10 MOhm",1e7f),
				new PositiveFeedbackSettings.IVResistorTable.info("100M",1e8f),  
				new PositiveFeedbackSettings.IVResistorTable.info("1G",1e9f),  
			};
			/// <summary>
			/// Returns the shared static array itself, so a change to an element is seen by every
			/// later caller.
			/// </summary>
			public static PositiveFeedbackSettings.IVResistorTable.info[] getTables()
			{
				return _tables;
			}
		}
	}
}
