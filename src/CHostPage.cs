/*
 * Hosts a single WPF element in a Grid and lets native code reach the named elements of its
 * logical tree by string. Each call finds the element with LogicalTreeHelper.FindLogicalNode, then
 * uses TypeDescriptor or reflection to hook an event, set or read a property, or invoke a method.
 * Hooked events arrive in _onWPFEvent, which passes the source element's name and the event name
 * to the native onXAMLEvent export, in the 32-bit or 64-bit DLL chosen at construction. Failures
 * store an nNUMERR code and optional text that sGetLastError reports, and a later failure
 * overwrites them.
 */
namespace telrevia {

    using System;
    using System.Reflection;
    using System.Windows.Controls;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Runtime.InteropServices;

	using Microsoft.Win32.SafeHandles;


	public class CHostPage : System.Windows.Controls.Grid {

		/// <summary>
		/// Opaque native pointer; it is only handed back as the first argument of onXAMLEvent.
		/// </summary>
		private IntPtr m_pPrivateObjPrj;
		/// <summary>
		/// Holds an nNUMERR value as an int; success never resets it.
		/// </summary>
		private int	 m_nLastError;
		private string	 m_sLastErrorMessage;
		private bool	 m_bMode64Bits = false;

		/// <summary>
		/// Both imports share one signature and marshal the strings as UTF-16; only the DLL file
		/// differs.
		/// </summary>
		[DllImport("wd310obj.dll", EntryPoint = "onXAMLEvent", CharSet = CharSet.Unicode)]
		private static extern void onXAMLEvent(IntPtr pChamp, [MarshalAs(UnmanagedType.LPWStr)]string pszChampSource, [MarshalAs(UnmanagedType.LPWStr)]string pszNomEvent);
		[DllImport("wd310obj64.dll", EntryPoint = "onXAMLEvent", CharSet = CharSet.Unicode)]
		private static extern void onXAMLEvent64(IntPtr pChamp, [MarshalAs(UnmanagedType.LPWStr)]string pszChampSource, [MarshalAs(UnmanagedType.LPWStr)]string pszNomEvent);

		public CHostPage(IntPtr pPrivateObjPrj)
		{
			m_pPrivateObjPrj = pPrivateObjPrj;

			// si on est en 64 bits il faut utiliser une autre dll
			if (Marshal.SizeOf(pPrivateObjPrj) == 8) {
				// An IntPtr is 8 bytes only in a 64-bit process, so the pointer size selects the
				// 64-bit DLL for every later callback.
				m_bMode64Bits = true;	
			}
		}

		/// <summary>
		/// Leaves exactly one child. Elements from earlier content leave the logical tree, so
		/// lookups by name then find only the new element.
		/// </summary>
		public void ChangeFils(System.Windows.UIElement clElement)
		{
			// enleve les eventuels enfant
			Children.Clear();
			Children.Add(clElement);
		}


		public bool bAjouteEvenement(string sNomChamp, string sNomEvent)
		{
			try
			{
				System.Windows.FrameworkElement clChampDef = LogicalTreeHelper.FindLogicalNode(this, sNomChamp) as FrameworkElement;
				if (clChampDef == null) {
					_SetLastError(nNUMERR.PROPNONTROUVE);
					return false;
				}

				EventDescriptorCollection descriptors = TypeDescriptor.GetEvents(clChampDef);
				// ignoreCase is true, so "click" finds Click.
				EventDescriptor descriptor = descriptors.Find(sNomEvent, true);
				// Returns false without recording a new error, so sGetLastError still shows the
				// previous one.
				if (descriptor == null) {
					return false;
				}
				// KeyEventArgs derives from RoutedEventArgs, so _onWPFEvent can also be bound as a
				// KeyEventHandler; every other event gets a RoutedEventHandler.
				if (descriptor.EventType.ToString().Equals("System.Windows.Input.KeyEventHandler")) {
					descriptor.AddEventHandler(clChampDef, new KeyEventHandler(_onWPFEvent));
				}
				else {
					descriptor.AddEventHandler(clChampDef, new RoutedEventHandler(_onWPFEvent));
				}
				return true;
			}
			catch (Exception ex)
			{
				XASSERT(false, ex.Message.ToString());
				_SetLastError(nNUMERR.METHODEEXECPTION, ex.Message.ToString());
				return false;
			}
		}

		/// <summary>
		/// Has no try block, so converter exceptions reach the caller. A null value reaches
		/// clValeur.GetType() and throws.
		/// </summary>
		public bool bSetPropriete(string sNomChamp, string sNomProp, object clValeur)
		{
			System.Windows.FrameworkElement clChampDef = LogicalTreeHelper.FindLogicalNode(this, sNomChamp) as FrameworkElement;
			if (clChampDef == null) {
				_SetLastError(nNUMERR.CHAMPNONTROUVE);
				return false;
			}
			PropertyDescriptorCollection descriptors = TypeDescriptor.GetProperties(clChampDef);
			PropertyDescriptor descriptor = descriptors.Find(sNomProp, true);
			if (descriptor == null) {
				_SetLastError(nNUMERR.CHAMPNONTROUVE);
				return false;
			}
			object clValeurConvert;
			if (descriptor.Converter is BrushConverter && clValeur is int) {
				int nCoul = (int)clValeur;
				// -1 clears the property by setting it to null.
				if (nCoul == -1)
				{
					clValeurConvert = null;
				}
				else
				{
					// The int is read as 0x00BBGGRR with red in the low byte, e.g. 0x0000FF is
					// pure red and 0xFF0000 pure blue. The top byte is ignored, and FromRgb makes
					// the brush opaque.
					byte nR = (byte) (nCoul & 0x000000FF);
					byte nG = (byte)((nCoul & 0x0000FF00) >> 8);
					byte nB = (byte)((nCoul & 0x00FF0000) >> 16);
					clValeurConvert = new SolidColorBrush(System.Windows.Media.Color.FromRgb(nR, nG, nB));
				}
			}
			else if (descriptor.PropertyType == clValeur.GetType())
			{
				clValeurConvert = clValeur;
			}
			else
			{
				// For example, a string "Red" on a Brush property goes through BrushConverter, and
				// "120" on Width becomes a double.
				clValeurConvert = descriptor.Converter.ConvertFrom(clValeur);
			}
			descriptor.SetValue(clChampDef, clValeurConvert);
			return true;
		}

		/// <summary>
		/// Returns an empty string, not null, when the element or property is missing, and records
		/// the missing name as the error text.
		/// </summary>
		public object GetPropriete(string sNomChamp, string sNomProp)
		{
			System.Windows.FrameworkElement clChampDef = LogicalTreeHelper.FindLogicalNode(this, sNomChamp) as FrameworkElement;
			if (clChampDef == null) {
				_SetLastError(nNUMERR.CHAMPNONTROUVE, sNomChamp);
				return "";
			}
			PropertyDescriptorCollection descriptors = TypeDescriptor.GetProperties(clChampDef);
			PropertyDescriptor descriptor = descriptors.Find(sNomProp, true);
			if (descriptor == null) {
				_SetLastError(nNUMERR.PROPNONTROUVE, sNomProp);
				return "";
			}
			object clValeur = descriptor.GetValue(clChampDef);
			return clValeur;
		}

		public bool bAppelMethode(string sNomChamp, string sNomMethode, object[] TabParametres)
		{
			System.Windows.FrameworkElement clChampDef = LogicalTreeHelper.FindLogicalNode(this, sNomChamp) as FrameworkElement;
			if (clChampDef == null) {
				_SetLastError(nNUMERR.CHAMPNONTROUVE);
				return false;
			}
			Type clType = clChampDef.GetType();
			MethodInfo clMethodeInfo;
			try
			{
				// GetMethod(name) sees only public methods and throws when the name is overloaded.
				// The retry then matches overloads on the runtime types of the pushed arguments.
				clMethodeInfo = clType.GetMethod(sNomMethode);
			}
			catch (AmbiguousMatchException)
			{
				// plusieurs surcharges : on prend celle qui correspond aux paramètres empilés
				clMethodeInfo = clType.GetMethod(sNomMethode, Type.GetTypeArray(TabParametres ?? new object[0]));
			}
			if (clMethodeInfo == null)
			{
				_SetLastError(nNUMERR.METHODENONTROUVE);
				return false;
			}

			try
			{
				// A null or empty array both mean no arguments.
				if (TabParametres == null || TabParametres.Length == 0)
				{
					clMethodeInfo.Invoke(clChampDef, null);
				}
				else
				{
					// A wrong argument count or type throws here. An exception raised inside the
					// method arrives wrapped in TargetInvocationException, so the recorded message
					// is the wrapper's.
					clMethodeInfo.Invoke(clChampDef, TabParametres);
				}
			}
			catch (Exception ex)
			{
				_SetLastError(nNUMERR.METHODEEXECPTION, ex.Message.ToString());
				XASSERT(false, ex.Message.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Uses clArgs.Source rather than the sender, so a bubbled event reports the element that
		/// raised it; an unnamed element gives an empty name. Every exception is discarded so that
		/// none propagates into WPF event dispatch.
		/// </summary>
		protected void _onWPFEvent(object clSender, RoutedEventArgs clArgs)
		{
			try
			{
				System.Windows.FrameworkElement elt = clArgs.Source as System.Windows.FrameworkElement;
				if (elt == null)
					return;

				String sName = elt.Name;
				// For example, "Click" or "KeyDown".
				String szEvent = clArgs.RoutedEvent.Name;
				// si on est en 64 bits il faut utiliser une autre dll
				if (m_bMode64Bits)
				{
					onXAMLEvent64(m_pPrivateObjPrj, sName, szEvent);
				}
				else
				{
					onXAMLEvent(m_pPrivateObjPrj, sName, szEvent);
				}
			}
			catch (Exception){
			}
		}

		/// <summary>
		/// Fires the native callback directly with a caller-chosen event name. The name is not
		/// checked against the element's real events.
		/// </summary>
		public void SimuleXAMLEvent(System.Windows.FrameworkElement clChamp, string sNomEvent)
		{
			IntPtr pChampWD = m_pPrivateObjPrj;
			XASSERT(pChampWD != null);
			string sNomChamp = clChamp.Name;
			// si on est en 64 bits il faut utiliser une autre dll
			if (m_bMode64Bits)
			{
				onXAMLEvent64(m_pPrivateObjPrj, sNomChamp, sNomEvent);
			}
			else
			{
				onXAMLEvent(m_pPrivateObjPrj, sNomChamp, sNomEvent);
			}
		}



		public string sGetLastError()
		{
			// For example, CHAMPNONTROUVE with the text "btnOK" gives "CHAMPNONTROUVE btnOK".
			// Without text, the result ends in a space.
			return ((nNUMERR)m_nLastError).ToString() + " " + m_sLastErrorMessage;
		}

		/// <summary>
		/// This overload clears the text so that an earlier message is not reported with the new
		/// code.
		/// </summary>
		private void _SetLastError(nNUMERR nNumErr)
		{
			m_nLastError = (int)nNumErr;
			m_sLastErrorMessage = "";
		}

		private void _SetLastError(nNUMERR nNumErr, string sMoreInfo)
		{
			m_nLastError = (int)nNumErr;
			m_sLastErrorMessage = sMoreInfo;
		}

		/// <summary>
		/// Both overloads have empty bodies, so assertions have no effect, though their arguments
		/// are still evaluated.
		/// </summary>
		private static void XASSERT(bool bCOndition)
		{
		}

		private static void XASSERT(bool bCOndition, string sMessage)
		{
		}
	}
}
