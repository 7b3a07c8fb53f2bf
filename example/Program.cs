/*
 * Drives a CWPFControlInHwnd as the only interface to the controls. It creates a top-level page,
 * loads a XAML canvas holding a carousel, a cube and a button, then adds each command-line image
 * to both controls by pushing parameters and calling methods by name. Each boolean result goes
 * through _Verifie, which prints the last error on failure. Properties and a Click handler are set
 * last, then the WPF message loop runs.
 */
namespace telrevia.Example {
	using System;
	using System.IO;
	using System.Windows.Threading;

	/// <summary>
	/// Joue le rôle de l'hôte (le runtime WinDev) : tout passe par CWPFControlInHwnd.
	/// Usage : Example.exe image1.jpg image2.png ...
	/// </summary>
	static class Program
	{
		const int WS_OVERLAPPEDWINDOW = 0x00CF0000;
		const int WS_VISIBLE = 0x10000000;

		const string sXAML =
			"<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:wd=\"clr-namespace:telrevia;assembly=telrevia\">" +
			"<wd:WDCaroussel Name=\"Caroussel\" Width=\"500\" Height=\"350\" />" +
			"<wd:WDCube Name=\"Cube\" Canvas.Left=\"520\" Width=\"250\" Height=\"250\" />" +
			"<Button Name=\"Bouton\" Canvas.Top=\"370\" Content=\"Bouton\" />" +
			"</Canvas>";

		/// <summary>
		/// WPF needs a single-threaded apartment thread.
		/// </summary>
		[STAThread]
		static void Main(string[] TabArgs)
		{
			CWPFControlInHwnd clControl = new CWPFControlInHwnd();
			clControl.hCreatePage(IntPtr.Zero, IntPtr.Zero, WS_OVERLAPPEDWINDOW | WS_VISIBLE, 100, 100, 800, 450);
			_Verifie(clControl, clControl.bSetXAMLCode(sXAML));

			// chaque image va dans le caroussel et sur une face du cube
			for (int i = 0; i < TabArgs.Length; i++)
			{
				// Relative arguments are resolved against the current directory.
				string sImage = Path.GetFullPath(TabArgs[i]);
				// Parameters are pushed in call order, file name first and then full path.
				clControl.PushParamAvantAppelMethode(Path.GetFileName(sImage));
				clControl.PushParamAvantAppelMethode(sImage);
				_Verifie(clControl, clControl.bAppelMethode("Caroussel", "nListeAjoute"));
				clControl.PushParamAvantAppelMethode(sImage);
				// Cycles over six cube faces, so i = 6 goes back to face 0.
				clControl.PushParamAvantAppelMethode(i % 6);
				_Verifie(clControl, clControl.bAppelMethode("Cube", "bSetImage"));
			}

			_Verifie(clControl, clControl.bSetProp("Caroussel", "dOpacite", 0.6));
			_Verifie(clControl, clControl.bSetProp("Caroussel", "nValeur", 0));
			Console.WriteLine("nValeur = " + clControl.GetProp("Caroussel", "nValeur"));
			_Verifie(clControl, clControl.bAjouteEvenement("Bouton", "Click"));

			// Blocks and pumps messages; without it Main would return at once.
			Dispatcher.Run();
		}

		static void _Verifie(CWPFControlInHwnd clControl, bool bOk)
		{
			if (!bOk)
				Console.WriteLine("Erreur : " + clControl.sGetLastError());
		}
	}
}
