/*
 * Embeds a CHostPage in a HwndSource window so that native code can place WPF content by its
 * window handle. hCreatePage must be called first; it sets m_bCree, and every other call except
 * PushParamAvantAppelMethode and bChargeDependance returns early without it. The page is then
 * filled with bSetXAMLCode or bSetCaroussel, after which named elements are driven through the
 * page's methods. Method arguments accumulate in m_clTabParametres until bAppelMethode consumes
 * them. Term disposes the window and allows creation again.
 */
namespace telrevia {
	using System;
	using System.Windows;
	using System.Windows.Markup;
	using System.Windows.Controls;
	using System.Windows.Interop;
	using System.IO;

	public class CWPFControlInHwnd 
	{
		private CHostPage			m_clHostedPage;
		private HwndSource			m_clHwndSource;
		private string				m_czLastError;
		private bool				m_bCree;

		/// <summary>
		/// Arguments pushed for the next bAppelMethode, in push order; null means none.
		/// </summary>
		private object[]			m_clTabParametres;


		public CWPFControlInHwnd()
		{
			m_bCree = false;
		}

		/// <summary>
		/// The returned value is the HWND of the new window. It uses the given parent, position,
		/// size and Win32 style, and is named WPF2WDHwndWrapper.
		/// </summary>
		public IntPtr hCreatePage(IntPtr hParent, IntPtr pChampOBJ, Int32 dwStyle, Int32 nX, Int32 nY, Int32 nWidth, Int32 nHeight)
		{
			XASSERT(!m_bCree);

			HwndSourceParameters hwnd = new HwndSourceParameters("WPF2WDHwndWrapper");
			hwnd.PositionX = nX;
			hwnd.PositionY = nY;
			hwnd.Height = nHeight;
			hwnd.Width = nWidth;
			hwnd.ParentWindow = hParent;
			hwnd.WindowStyle = dwStyle;
			m_clHwndSource = new HwndSource(hwnd);

			// creer la page
			m_clHostedPage = new CHostPage(pChampOBJ);

			// From here on, the page is the window's WPF content.
			m_clHwndSource.RootVisual = m_clHostedPage;
			IntPtr hChamp = m_clHwndSource.Handle;
			m_bCree = true;
			return hChamp;
		}

		public string sGetLastError()
		{
			return m_czLastError;
		}

		/// <summary>
		/// Events hooked earlier belong to the replaced elements, so bAjouteEvenement must be
		/// called again after new XAML.
		/// </summary>
		public bool bSetXAMLCode(string czXAMLText)
		{
			XASSERT(m_bCree);
			if (m_bCree == false)
				return false;

			_RAZError();
			// met le code XAML dans le stream
			MemoryStream clMemoryStream = new MemoryStream();
			StreamWriter clStreamWriter = new StreamWriter(clMemoryStream);
			clStreamWriter.Write(czXAMLText);
			clStreamWriter.Flush();
			clMemoryStream.Flush();
			// Rewinds the stream; otherwise Load would start reading at the end of the written
			// text.
			clMemoryStream.Position = 0;
			try
			{
				// A root that is not a UIElement fails the cast, and the general catch records the
				// error.
				UIElement elt = (UIElement)XamlReader.Load(clMemoryStream);
				if (elt == null)
					return false;

				// change la page
				m_clHostedPage.ChangeFils(elt);
			}
			catch (XamlParseException e)
			{
				m_czLastError = e.Message.ToString();
				return false;
			}
			catch (Exception e)
			{
				m_czLastError = e.Message.ToString();
				return false;
			}

			return true;
		}

		public bool bSetCaroussel()
		{
			XASSERT(m_bCree);
			if (m_bCree == false)
				return false;

			_RAZError();
			// met le caroussel
			try
				{
					// Replaces the page content with a new WDCaroussel instance, just as loaded
					// XAML would.
					WDCaroussel clWDCaroussel = new WDCaroussel();
					m_clHostedPage.ChangeFils(clWDCaroussel);
				}
				catch (Exception e)
				{
					m_czLastError = e.Message.ToString();
					return false;
				}

			return true;
		}

		/// <summary>
		/// Disposing the HwndSource destroys its window. Clearing m_bCree makes later calls return
		/// false until hCreatePage is called again.
		/// </summary>
		public void Term()
		{
			if (m_clHostedPage != null)
			{
				m_clHostedPage = null;
			}
			if (m_clHwndSource != null)
			{
				m_clHwndSource.Dispose();
				m_clHwndSource = null;
			}
			m_bCree = false;
		}

		public void SetSize(int nLargeur, int nHauteur)
		{
			XASSERT(m_bCree);
			if (m_bCree == false)
				return;

			// With WidthAndHeight, the window follows the page's explicit size, e.g. 300 by 200
			// gives a 300 by 200 window.
			m_clHwndSource.SizeToContent = SizeToContent.WidthAndHeight;
			m_clHostedPage.Width = nLargeur;
			m_clHostedPage.Height = nHauteur;
		}

		public bool bAjouteEvenement(string sNomChamp, string sNomEvent)
		{
			XASSERT(m_bCree);
			if (m_bCree == false)
				return false;

			XASSERT(m_clHostedPage != null);

			return _bResultatPage(m_clHostedPage.bAjouteEvenement(sNomChamp, sNomEvent));
		}

		public bool bSetProp(string sNomChamp, string sNomProp, object Valeur)
		{
			XASSERT(m_bCree);
			if (m_bCree == false)
				return false;

			XASSERT(m_clHostedPage != null);

			try
			{
				// The try is needed because bSetPropriete lets conversion exceptions escape.
				return _bResultatPage(m_clHostedPage.bSetPropriete(sNomChamp, sNomProp, Valeur));
			}
			catch (Exception e)
			{
				m_czLastError = e.Message.ToString();
				return false;
			}
		}

		public string GetProp(string sNomChamp, string sNomProp)
		{
			XASSERT(m_bCree);
			if (m_bCree == false)
				return "";

			XASSERT(m_clHostedPage != null);
			
			try
			{
				// Page lookup failures come back as "" and are not copied into m_czLastError. A
				// null property value makes ToString throw, so the method returns null.
				object czVal = m_clHostedPage.GetPropriete(sNomChamp, sNomProp);
				return czVal.ToString();
			}
			catch (Exception e)
			{
				m_czLastError = e.Message.ToString();
				return null;
			}
			
		}

		public void PushParamAvantAppelMethode(object Parametres)
		{
			if (m_clTabParametres == null)
			{
				m_clTabParametres = new object[1];
				m_clTabParametres[0] = Parametres;
				return;
			}
			// Grows the array by one on each push, e.g. pushing 5 then "a" yields {5, "a"}.
			int nSize = m_clTabParametres.Length;
			var newArray = new object[nSize + 1];
			m_clTabParametres.CopyTo(newArray, 0);
			newArray[nSize] = Parametres;
			m_clTabParametres = newArray;
		}

		public bool bAppelMethode(string sNomChamp, string sNomMethode)
		{
			XASSERT(m_bCree);
			if (m_bCree == false)
			{
				m_clTabParametres = null;
				return false;
			}

			XASSERT(m_clHostedPage != null);

			bool bResult = _bResultatPage(m_clHostedPage.bAppelMethode(sNomChamp, sNomMethode, m_clTabParametres));

			// Arguments are cleared after every call, and also on the early return, so they never
			// carry over to the next call.
			m_clTabParametres = null;

			return bResult;
		}

		public bool bChargeDependance(string sNomAssembly)
		{

			try
			{
				// LoadFile requires an absolute path; a relative one throws, and the exception is
				// recorded as the error.
				System.Reflection.Assembly.LoadFile(sNomAssembly);
			}
			catch (Exception e)
			{
				m_czLastError = e.Message.ToString();
				XASSERT(false, e.Message.ToString());
				return false;
			}
			return true;
		}

		// l'erreur d'un appel de la page qui a échoué est rendue par sGetLastError
		private bool _bResultatPage(bool bResultat)
		{
			// Copies the page's code and message into this wrapper's error.
			if (!bResultat)
				m_czLastError = m_clHostedPage.sGetLastError();
			return bResultat;
		}

		/// <summary>
		/// Only bSetXAMLCode and bSetCaroussel call this, so other successful calls leave the
		/// earlier text in place.
		/// </summary>
		private void _RAZError()
		{
			m_czLastError = "";
		}

		/// <summary>
		/// Empty, like the page's XASSERT, so the checks do nothing at run time.
		/// </summary>
		private static void XASSERT(bool bCOndition)
		{
		}

		private static void XASSERT(bool bCOndition, string sMessage)
		{
		}
	}
}
