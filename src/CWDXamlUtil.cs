using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

namespace telrevia
{
	/// <summary>
	/// Utilitaires communs aux champs 3D (liste et cube)
	/// </summary>
	public static class CWDXamlUtil
	{
		/// <summary>
		/// Finds the viewport from the tree
		/// </summary>
		/// <param name="clParent"></param>
		/// <returns></returns>
		public static FrameworkElement clFindViewport3D(Visual clParent)
		{
			XASSERT(clParent != null);
			// Depth-first: returns the first Viewport3D in child order, or null if there is none.
			// Before the template is applied there are no children.
			int nCount = VisualTreeHelper.GetChildrenCount(clParent);
			for (int i = 0; i < nCount; i++)
			{
				var objVisual = VisualTreeHelper.GetChild(clParent, i) as Visual;
				if ((objVisual is FrameworkElement) && (objVisual is Viewport3D))
				{
					return (objVisual as FrameworkElement);
				}
				var viewPort3d = clFindViewport3D(objVisual);
				if (viewPort3d != null)
				{
					return viewPort3d;
				}
			}
			return null;
		}

		#region Gestion "Buffer as image"
		public static BitmapImage clGetImageFromWDBuffer(IntPtr pBuffer, long nSize)
		{
			// The native buffer is copied into managed memory, so the image no longer depends on
			// pBuffer.
			byte[] pData = new byte[nSize];
			// nSize must fit in an int; a negative size throws when the array is allocated.
			Marshal.Copy(pBuffer, pData, 0, (int)nSize);
			MemoryStream ms = new MemoryStream(pData);
			BitmapImage bmImage = new BitmapImage(); // la variable à retourner
			bmImage.BeginInit();
			bmImage.StreamSource = ms;
			bmImage.EndInit();
			return bmImage;
		}
		#endregion

		#region Debug
		// Utilisé en alternative de System.Diagnostic.Assert
		static void XASSERT(bool bCOndition)
		{
		}
		#endregion
	}
}
