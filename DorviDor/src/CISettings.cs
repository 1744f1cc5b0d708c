/*
 * Holds the five current-interrupt timing values for an instrument and shows them in a property
 * grid as an expandable row with a modal editor. Each public setter first raises a value below its
 * matching minimum up to that minimum. It then sends the value to the instrument only when a
 * parent is set, that parent is not in local mode, and it has an instrument. UpdateInstrument
 * instead sends all five values at once.
 */
using System;
using System.Drawing.Design;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using BelraBex;
using ZenteFen;

namespace DorviDor
{	
	[Serializable(), TypeConverter(typeof(CIConverter)), Editor(typeof(CISettingsTypeEditor), typeof(UITypeEditor))]
	public class CISettings : CSettings
	{
		private ECInstrumentSettings _parent;
		private int _ciOpenDelayMin;
		private int _ciClosedDelayMin;
		private int _ciCorrection;
		/// <summary>
		/// These field defaults match the non-boosted branch of SetDefaults, and the two delay
		/// minimums default to zero.
		/// </summary>
		private int _ciPeriodMin = 1;
		private int _ciPeriod = 100;
		private int _ciOpenTimeMin = 100;
		private int _ciOpenTime = 200;
		private int _ciOpenDelay = 17;
		private int _ciClosedDelay = 50;
		
		public CISettings()
		{
		}
		public CISettings(ECInstrumentSettings parent)
		{
			_parent = parent;
		}
		public void SetParent(ECInstrumentSettings parent)
		{
			_parent = parent;
		}
		public ECInstrumentSettings GetParent()
		{
			return _parent;
		}
		/// <summary>
		/// Restores only the five values, not the minimums, which keep the field defaults above.
		/// The parent stays null, so no setter reaches an instrument until SetParent is called.
		/// </summary>
		protected CISettings(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			_ciPeriod = (int)info.GetValue("ciPeriod", typeof(int));
			_ciOpenTime = (int)info.GetValue("ciOpenTime", typeof(int));
			_ciOpenDelay = (int)info.GetValue("ciOpenDelay", typeof(int));
			_ciClosedDelay = (int)info.GetValue("ciClosedDelay", typeof(int));
			_ciCorrection = (int)info.GetValue("ciCorrection", typeof(int));
		}
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("ciPeriod", _ciPeriod);
			info.AddValue("ciOpenTime", _ciOpenTime);
			info.AddValue("ciOpenDelay", _ciOpenDelay);
			info.AddValue("ciClosedDelay", _ciClosedDelay);
			info.AddValue("ciCorrection", _ciCorrection);
		}
		// Sets the defaults for the CI settings
		public void SetDefaults(bool bBoosted)
		{
			// Minimums are assigned before the values because each value setter clamps against the
			// current minimum. For example, setting CiPeriod to 100 while the boosted minimum of
			// 200 is still in place would store 200. With a non-local parent, each assignment is
			// also sent to the instrument.
			if (!bBoosted)
			{
				CiPeriodMin = 1;
				CiPeriod = 100;
				CIOpenTimeMin = 100;
				CiOpenTime = 200;
				CIOpenDelayMin = 0;
				CIClosedDelayMin = 0;
				CIOpenDelay = 17;
				CIClosedDelay = 50;
			}
			else
			{
				CiPeriodMin = 200;
				CiPeriod = 1000;
				CIOpenTimeMin = 10000;
				CiOpenTime = 50000;
				CIOpenDelayMin = 10000;
				CIClosedDelayMin = 20000;
				// The boosted delays start at their minimums, 10000 and 20000.
				CIOpenDelay = CIOpenDelayMin;
				CIClosedDelay = CIClosedDelayMin;
			}
		}
		/// <summary>
		/// Pushes period, open time, both delays and the correction in one pass; returns false if
		/// any call throws, and any calls made before the throw have already taken effect.
		/// </summary>
		public bool UpdateInstrument()
		{
			bool bOk = true;
			try  
			{
				// Unlike the property setters, this does not check BLocal, so it sends even in
				// local mode. With no parent or instrument it does nothing and returns true.
				if (_parent != null && _parent.Instrument != null)
				{
					_parent.Instrument.SetCIPeriod(_ciPeriod);
					_parent.Instrument.SetCIOpenTime(_ciOpenTime);
					_parent.Instrument.SetCIOpenDelay(_ciOpenDelay);
					_parent.Instrument.SetCIClosedDelay(_ciClosedDelay);
					_parent.Instrument.SetCICorr(_ciCorrection);
				}
			}
			catch(Exception) 
			{
				bOk = false;
			}
			return bOk;
		}

		[Browsable(false)]
		[RefreshProperties(RefreshProperties.All)]
		public int CiPeriodMin
		{
			get {
				return _ciPeriodMin;
			}
			set {
				_ciPeriodMin = value;
			}
		}
		/// <summary>
		/// The leading tabs in DisplayName sort before letters. In the grid's alphabetical order
		/// the rows therefore appear as period, open time, open delay, closed delay, then
		/// correction.
		/// </summary>
		[Category("Parameters"),	
		Browsable(true),		
		ReadOnly(true),
		Description("CI Period "),
		DisplayName("\t\t\t\tCI Period in msec"),		
		RefreshProperties(RefreshProperties.All)]
		public int CiPeriod
		{
			get 
			{
				return _ciPeriod;
			}
			// As an example of the clamp, with the boosted minimum of 200, assigning 150 stores
			// and sends 200. There is no upper limit.
			set {				
					_ciPeriod = value;
					if (_ciPeriod < _ciPeriodMin)
					{
						_ciPeriod =  _ciPeriodMin;
					}
				if (_parent != null && !_parent.BLocal && _parent.Instrument != null)
				{
					_parent.Instrument.SetCIPeriod(_ciPeriod);
				}
			}
		}	
		[Browsable(false)]
		[RefreshProperties(RefreshProperties.All)]
		public int CIOpenTimeMin
		{
			get {
				return _ciOpenTimeMin;
			}
			set {
				_ciOpenTimeMin = value;
			}
		}		
		[Category("Parameters"),
			Browsable(true),
			ReadOnly(true),
			Description("CI Open Time (µsec)"),
			DisplayName("\t\t\tCI Open Time"),
			RefreshProperties(RefreshProperties.All)]
		public int CiOpenTime
		{
			get 
			{
				return _ciOpenTime;
			}
			set {

				_ciOpenTime = value;
				if (_ciOpenTime < _ciOpenTimeMin)
				{
					_ciOpenTime = _ciOpenTimeMin;
				}
				if (_parent != null && !_parent.BLocal && _parent.Instrument != null)
				{
					_parent.Instrument.SetCIOpenTime(_ciOpenTime);
				}
			}
		}
		[Browsable(true),   
		Category("Parameters"),
		Description("Current Interrupt Open Delay Duration in counts. 1 count = 4 µsec"),
		ReadOnly(true),
		DisplayName("\t\tCI Open Delay (counts per 4 µsec)"),   
		RefreshProperties(RefreshProperties.All)]
		public int CIOpenDelay
		{
			get 
			{
				return _ciOpenDelay;
			}
			set {
				_ciOpenDelay = value;
				if (_ciOpenDelay < _ciOpenDelayMin)
				{
					_ciOpenDelay = _ciOpenDelayMin;
				}
				if (_parent != null && !_parent.BLocal && _parent.Instrument != null)
				{
					_parent.Instrument.SetCIOpenDelay(_ciOpenDelay);
				}
			}
		}
		[Browsable(false)]
		[RefreshProperties(RefreshProperties.All)]
		public int CIOpenDelayMin
		{
			get {
				return _ciOpenDelayMin;
			}
			set {
				_ciOpenDelayMin = value;
			}
		}		
		[Category("Parameters"),
			Browsable(true),
			ReadOnly(true),
			Description("Current Interrupt Closed Delay Duration in counts. 1 count = 4 µsec"),
			DisplayName("\tCI Closed Delay (counts per 4 µsec)"),
			RefreshProperties(RefreshProperties.All)]
		public int CIClosedDelay
		{
			get 
			{
				return _ciClosedDelay;
			}
			set 
			{
				_ciClosedDelay = value;
				if (_ciClosedDelay < _ciClosedDelayMin)
				{
					_ciClosedDelay = _ciClosedDelayMin;
				}
				if (_parent != null && !_parent.BLocal && _parent.Instrument != null)
				{
					_parent.Instrument.SetCIClosedDelay(_ciClosedDelay);
				}
			}
		}
		[Browsable(false)]
		[RefreshProperties(RefreshProperties.All)]
		public int CIClosedDelayMin
		{
			get 
			{
				return _ciClosedDelayMin;
			}
			set 
			{
				_ciClosedDelayMin = value;
			}
		}		
		[Category("Parameters"),
			Browsable(true),
			ReadOnly(true),
			Description("Current Interrupt Correction in %"),
			DisplayName("CI Correction"),
			RefreshProperties(RefreshProperties.All)]
		public int CICorrection
		{
			get {
				return _ciCorrection;
			}
			set {
				_ciCorrection = value;
				// Correction has no minimum, so any value, negatives included, is stored and sent
				// as given.
				if (_parent != null && !_parent.BLocal && _parent.Instrument != null)
				{
					_parent.Instrument.SetCICorr(_ciCorrection);
				}
			}
		}

		/// <summary>
		/// Lets the grid expand the settings into child rows while showing an empty string on the
		/// collapsed row itself.
		/// </summary>
		private class CIConverter : ExpandableObjectConverter
		{
			public override bool CanConvertTo(ITypeDescriptorContext context,  Type destinationType) 
			{
				if(destinationType == typeof(CISettings))
					return true;
				return base.CanConvertTo (context, destinationType);
			}
			public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture,  Object value, Type destinationType) 
			{
				if(destinationType == typeof(string) && value is CISettings)
				{
					return string.Empty;
				}
				return base.ConvertTo (context, culture, value, destinationType);
			}

		}
		public class CISettingsTypeEditor : UITypeEditor
		{
			public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
			{
				// Casting with "value as CISettings" yields null when the grid passes another
				// type. On OK, the editor's Settings object replaces the property value. On
				// cancel, the original is returned unchanged. The dialog is disposed either way.
				using (CISettingsEditor editor = new CISettingsEditor(value as CISettings))
				{
					if (editor.ShowDialog() == DialogResult.OK)
					{
						return editor.Settings;
					}
					return value;
				}
			}
			public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
			{
				return UITypeEditorEditStyle.Modal;
			}
		}


	}
}
