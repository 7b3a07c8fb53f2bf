/*
 * A WPF user control that wraps a 3D cube (m_clChampCube3D) over a background image, exposing the
 * cube's settings as pass-through properties. Images go into the cube by index, either from a file
 * name or from a memory buffer. Setup runs once through __Init, from either the Loaded handler or
 * InitApresOuverture. The Loaded handler also hands the cube its host page.
 */
namespace telrevia {
    using System;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using System.Windows.Media.Media3D;

    public partial class WDCube : System.Windows.Controls.UserControl
	{
		
		/// <summary>
		/// Set on the first __Init call so later calls return at once.
		/// </summary>
		protected bool m_bInitFaite;
		public string ImageFond {
			get {
				return "";
			}
			set {
				_SetPropImageFond(value);
			}
		}
		/// <summary>
		/// These properties store nothing here. Each one reads and writes the cube control
		/// directly.
		/// </summary>
		public string sValeur {
			get {
				return m_clChampCube3D.sValeur;
			}
			set {
				m_clChampCube3D.sValeur = value;
			}
		}
		public bool bAnimation {
			get {
				return m_clChampCube3D.bAnimation;
			}
			set {
				m_clChampCube3D.bAnimation = value;
			}
		}
		public double dOpacite {
			get {
				return m_clChampCube3D.dOpacite;
			}
			set {
				m_clChampCube3D.dOpacite = value;
			}
		}
		public bool bVisibleWIN32 {
			get {
				return m_clChampCube3D.bVisibleWIN32;
			}
			set {
				m_clChampCube3D.bVisibleWIN32 = value;
			}
		}
		public int nDureeAnimation {
			get {
				return m_clChampCube3D.nDureeAnimation;
			}
			set {
				m_clChampCube3D.nDureeAnimation = value;
			}
		}
		public WDCube() {
			try {
				this.InitializeComponent();
			}
			catch (System.Exception) {
			}
		}
		public void InitApresOuverture() {
			this.__Init();
		}
		public void SetSize(int nLargeur, int nHauteur) {
			this.Width = nLargeur;
			this.Height = nHauteur;
			this.m_clChampCube3D.Width = nLargeur;
			this.m_clChampCube3D.Height = nHauteur;
			this.m_clImageDeFond.Width = nLargeur;
			this.m_clImageDeFond.Height = nHauteur;
		}
		/// <summary>
		/// The buffer is decoded by the static CWDXamlUtil helper rather than by the cube control.
		/// The result is stretched uniformly to keep its aspect ratio.
		/// </summary>
		public void SetImageFondFromBuffer(System.IntPtr pBuffer, long nSize) {
			System.Windows.Media.Imaging.BitmapImage img = CWDXamlUtil.clGetImageFromWDBuffer(pBuffer, nSize);
			this.m_clImageDeFond.Source = img;
			this.m_clImageDeFond.Stretch = System.Windows.Media.Stretch.Uniform;
		}
		/// <summary>
		/// Returns the cube's own result for placing the named image at nIndice.
		/// </summary>
		public bool bSetImage(string sNomImage, int nIndice) {
			return m_clChampCube3D.bSetImage(sNomImage, nIndice);
		}
		public bool bSetImageImgMem(System.IntPtr pBuffer, long nSize, int nIndice) {
			return m_clChampCube3D.bSetImageImgMem(pBuffer, nSize, nIndice);
		}
		/// <summary>
		/// The host page is taken as the parent Canvas's parent. p is null when that is not a
		/// CHostPage.
		/// </summary>
		private void WindowLoaded(object sender, System.Windows.RoutedEventArgs e) {
			this.__Init();
			System.Windows.Controls.Canvas Canv = this.Parent as System.Windows.Controls.Canvas;
			CHostPage p = Canv.Parent as CHostPage;
			this.m_clChampCube3D.m_clMainPage = p;
		}
		/// <summary>
		/// Here the size is copied to the cube after Rebuild3D and the rotation start, not before
		/// them.
		/// </summary>
		private void __Init() {
			if (m_bInitFaite) {
				return;
			}

			m_bInitFaite = true;
			this.m_clChampCube3D.Rebuild3D();
			if (this.m_clChampCube3D.bAnimation)
				this.m_clChampCube3D.InitRotationAuto();
			this.m_clChampCube3D.Width = this.Width;
			this.m_clChampCube3D.Height = this.Height;
		}
		/// <summary>
		/// Requires an absolute URI. A relative string throws UriFormatException from the Uri
		/// constructor.
		/// </summary>
		protected void _SetPropImageFond(string sImage) {
			System.Windows.Media.Imaging.BitmapImage img = new System.Windows.Media.Imaging.BitmapImage();
			img.BeginInit();
			img.UriSource = new System.Uri(sImage, System.UriKind.Absolute);
			img.EndInit();
			this.m_clImageDeFond.Source = img;
			this.m_clImageDeFond.Stretch = System.Windows.Media.Stretch.Uniform;
		}
	}
}
