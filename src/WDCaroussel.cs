/*
 * A WPF user control that combines a 3D list (m_clChampListe3D), a background image and a label,
 * exposing most settings as properties that read and write the inner list directly. Setup runs
 * once through __Init, reached from the Loaded handler or from InitApresOuverture, whichever comes
 * first. Items can be added before that point: they are only stored, and the single Rebuild3D in
 * __Init builds the scene from all of them. After setup, every add or clear rebuilds the scene at
 * once. Mouse events from the markup are passed straight to the inner list.
 */
namespace telrevia {
    using System;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using System.Windows.Media.Media3D;
    
    
	public partial class WDCaroussel : System.Windows.Controls.UserControl {
		
		/// <summary>
		/// Set by __Init on its first run. Until then, list edits skip Rebuild3D, so adding items
		/// early costs no scene rebuilds.
		/// </summary>
		protected bool	m_bInitFaite;
		
		/// <summary>
		/// Setting this loads the image from an absolute URI into the background. The getter
		/// returns an empty string whatever was set.
		/// </summary>
		public string ImageFond {
			get {
				return "";
			}
			set {
				_SetPropImageFond(value);
			}
		}
		/// <summary>
		/// These properties hold no state of their own. Each one reads and writes the matching
		/// member of the inner 3D list.
		/// </summary>
		public int nValeur {
			get {
				return m_clChampListe3D.nValeur;
			}
			set {
				m_clChampListe3D.nValeur = value;
			}
		}
		public bool bVertical {
			get {
				return m_clChampListe3D.bVertical;
			}
			set {
				m_clChampListe3D.bVertical = value;
			}
		}
		public bool bAnimation {
			get {
				return m_clChampListe3D.bAnimation;
			}
			set {
				m_clChampListe3D.bAnimation = value;
			}
		}
		public double dOpacite {
			get {
				return m_clChampListe3D.dOpacite;
			}
			set {
				m_clChampListe3D.dOpacite = value;
			}
		}
		public double dAngleObservateur {
			get {
				return m_clChampListe3D.dAngleObservateur;
			}
			set {
				m_clChampListe3D.dAngleObservateur = value;
			}
		}
		public bool bVisibleWIN32 {
			get {
				return m_clChampListe3D.bVisibleWIN32;
			}
			set {
				m_clChampListe3D.bVisibleWIN32 = value;
			}
		}
		public int nDureeAnimation {
			get {
				return m_clChampListe3D.nDureeAnimation;
			}
			set {
				m_clChampListe3D.nDureeAnimation = value;
			}
		}
		public double dForceZoom {
			get {
				return m_clChampListe3D.dForceZoom;
			}
			set {
				m_clChampListe3D.dForceZoom = value;
			}
		}
		public WDCaroussel() {
			try {
				this.InitializeComponent();
			}
			catch (System.Exception) {
			}
		}
		public void InitApresOuverture() {
			this.__Init();
		}
		/// <summary>
		/// Gives the control, the 3D list and the background the same box. The label gets only the
		/// width, so its height stays as laid out in the markup.
		/// </summary>
		public void SetSize(int nLargeur, int nHauteur) {
			this.Width = nLargeur;
			this.Height = nHauteur;
			this.m_clChampListe3D.Width = nLargeur;
			this.m_clChampListe3D.Height = nHauteur;
			this.m_clImageDeFond.Width = nLargeur;
			this.m_clImageDeFond.Height = nHauteur;
			this.m_clLibelle.Width = nLargeur;
		}
		/// <summary>
		/// After setup, the scene is rebuilt so the cleared list shows at once. Before setup,
		/// __Init does that rebuild later.
		/// </summary>
		public void ListeSupprimeTout() {
			this.m_clChampListe3D.ListeSupprimeTout();
			if (m_bInitFaite) {
				this.m_clChampListe3D.Rebuild3D();
			}
		}
		/// <summary>
		/// Returns the new item's index, which is the count after adding minus one. For example,
		/// adding to a list of 3 returns 3. After setup, the scene is rebuilt and auto-rotation
		/// restarted whatever bAnimation holds.
		/// </summary>
		public int nListeAjoute(string sLabel, string sImage) {
			this.m_clChampListe3D.ListeAjoute(sLabel, sImage);
			if (m_bInitFaite) {
				this.m_clChampListe3D.Rebuild3D();
				this.m_clChampListe3D.InitRotationAuto();
			}
			return this.m_clChampListe3D.nListeOccurrence() - 1;
		}
		/// <summary>
		/// Same as nListeAjoute, but the image is decoded by the inner list from nSize bytes at
		/// pBuffer.
		/// </summary>
		public int nListeAjouteImgMem(string sLabel, System.IntPtr pBuffer, long nSize) {
			this.m_clChampListe3D.ListeAjouteImgMem(sLabel, pBuffer, nSize);
			if (m_bInitFaite) {
				this.m_clChampListe3D.Rebuild3D();
				this.m_clChampListe3D.InitRotationAuto();
			}
			return this.m_clChampListe3D.nListeOccurrence() - 1;
		}
		public int nListeOccurrence() {
			return m_clChampListe3D.nListeOccurrence();
		}
		/// <summary>
		/// Uniform stretch scales the decoded image to fit while keeping its aspect ratio.
		/// </summary>
		public void SetImageFondFromBuffer(System.IntPtr pBuffer, long nSize) {
			System.Windows.Media.Imaging.BitmapImage img = m_clChampListe3D.clGetImageFromWDBuffer(pBuffer, nSize);
			this.m_clImageDeFond.Source = img;
			this.m_clImageDeFond.Stretch = System.Windows.Media.Stretch.Uniform;
		}
		/// <summary>
		/// Stretch.None draws the bitmap at its own pixel size, unscaled.
		/// </summary>
		public void SetImageFondFromHBitmap(System.IntPtr hBitmap, int nLargeur, int nHauteur) {
			System.Windows.Media.Imaging.BitmapSource img = m_clChampListe3D.clGetImageSourceFromHBitmap(hBitmap, nLargeur, nHauteur);
			this.m_clImageDeFond.Source = img;
			this.m_clImageDeFond.Stretch = System.Windows.Media.Stretch.None;
		}
		/// <summary>
		/// Runs __Init before the host page is known. The page is the Canvas's parent when the
		/// control sits in a Canvas, or the direct parent otherwise. If neither is a CHostPage, p
		/// is null.
		/// </summary>
		private void WindowLoaded(object sender, System.Windows.RoutedEventArgs e) {
			this.__Init();
			System.Windows.Controls.Canvas Canv = this.Parent as System.Windows.Controls.Canvas;
			CHostPage p = (Canv != null) ? Canv.Parent as CHostPage : this.Parent as CHostPage; // bSetCaroussel : directement dans la page
			this.m_clChampListe3D.m_clMainPage = p;
			this.m_clChampListe3D.m_clLibelleSurvol = this.m_clLibelle;
		}
		/// <summary>
		/// Guarded by m_bInitFaite, so a second call from Loaded or InitApresOuverture does
		/// nothing. The size is copied to the inner list before Rebuild3D so the scene is built at
		/// the current dimensions.
		/// </summary>
		private void __Init() {
			if (m_bInitFaite) {
				return;
			}

			m_bInitFaite = true;
			this.m_clChampListe3D.Width = this.Width;
			this.m_clChampListe3D.Height = this.Height;
			this.m_clChampListe3D.Rebuild3D();
			if (this.m_clChampListe3D.bAnimation)
				this.m_clChampListe3D.InitRotationAuto();
		}
		/// <summary>
		/// UriKind.Absolute makes a relative path throw UriFormatException instead of resolving
		/// against a base.
		/// </summary>
		protected void _SetPropImageFond(string sImage) {
			System.Windows.Media.Imaging.BitmapImage img = new System.Windows.Media.Imaging.BitmapImage();
			img.BeginInit();
			img.UriSource = new System.Uri(sImage, System.UriKind.Absolute);
			img.EndInit();
			this.m_clImageDeFond.Source = img;
			this.m_clImageDeFond.Stretch = System.Windows.Media.Stretch.Uniform;
		}
		private void OnList3DItemSelected(object o, System.Windows.Controls.SelectionChangedEventArgs e) {
		}
		/// <summary>
		/// These handlers forward the original sender and event args to the inner list unchanged.
		/// </summary>
		private void onMouseClicked(object o, System.Windows.Input.MouseButtonEventArgs e) {
			this.m_clChampListe3D.OnLButtonUp(o, e);
		}
		private void onMouseWheel(object o, System.Windows.Input.MouseWheelEventArgs e) {
			this.m_clChampListe3D.OnMouseWheel(o, e);
		}
		private void onMouseEnter(object o, System.Windows.Input.MouseEventArgs e) {
			this.m_clChampListe3D.onMouseEnter(o, e);
		}
		private void onMouseLeave(object o, System.Windows.Input.MouseEventArgs e) {
			this.m_clChampListe3D.onMouseLeave(o, e);
		}
		private void onMouseMove(object o, System.Windows.Input.MouseEventArgs e) {
			this.m_clChampListe3D.onMouseMove(o, e);
		}
		private void onLMouseButtonDown(object o, System.Windows.Input.MouseButtonEventArgs e) {
			this.m_clChampListe3D.onLButtonDown(o, e);
		}
	}
}
