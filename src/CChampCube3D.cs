/*
 * Shows a WPF control with a textured cube that spins about two axes at once. On Initialized it
 * builds the model tree: lights plus a clone of the "MeshDuCube3D" resource, under a group with
 * two chained rotations. It also applies any image already given through sValeur to face 0. On
 * Loaded it finds a Viewport3D through CWDXamlUtil and adds the model to it. _RotateModel animates
 * a detached AxisAngleRotation3D, and each clock tick copies that angle onto both group rotations;
 * when a cycle completes it restarts while bAnimation is true. Images from a URI or a memory
 * buffer both end in _bSetImageFromBitmapImage.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;     // higher math: 3D
using System.Windows.Media.Animation;   // animation
using System.Windows.Controls;          // contrôles
using System.Windows.Documents;         // Adorners
using System.Windows.Media.Imaging;

//================================================================================================
namespace telrevia {
  /// <summary>
  /// Visualisation d'un cube texturé animé en rotation
  /// </summary>
  public class CChampCube3D : System.Windows.Controls.Control {

    /// <summary>
    /// groupe de base
    /// </summary>
    Model3DGroup m_clMainGroup = null;
    /// <summary>
    /// Item de base composé d'un mesh et de texture
    /// </summary>
    Model3DGroup m_clItemGroup = null;
    /// <summary>
    /// le brosse
    /// </summary>
    VisualBrush m_clBrush = null;
    /// <summary>
    /// Found on Loaded; it receives a ModelVisual3D whose content is m_clMainGroup.
    /// </summary>
    Viewport3D m_clMainViewport3D = null;
    /// <summary>
    /// Holds the ambient light; its transform is a clone of the main group's transform group.
    /// </summary>
    Model3DGroup m_clModelLights = null;
    /// <summary>
    /// Clock and timeline of the current cycle; _RotateModel replaces them and _TermAnimation
    /// clears them.
    /// </summary>
    AnimationClock m_clAnimationClock = null;
    DoubleAnimation m_clAnim = null;
    /// <summary>
    /// Target of the animation clock only; _OnStepAnimation reads its Angle and spreads it over the
    /// two real rotations.
    /// </summary>
    AxisAngleRotation3D m_clRotation3DUnusedPourAnim = null; // on n'utilise pas le rotaion passé pour l'animation en fonction du temps
    /// <summary>
    /// Speed ratio: the primary axis turns 360 × 5 degrees while the secondary turns -360 over the
    /// same time, so the secondary is 5 times slower and turns the other way.
    /// </summary>
    private int m_nDifferentielDeVitesse = 5;   // différence de vitesse de rotation entre les 2 axes.
    private int m_nDureeAnimation = 3500;       // durée de base de l'animation en ms
    /// <summary>
    /// Read only when a cycle ends, so setting false lets the running cycle finish and then stops.
    /// </summary>
    private bool m_bAnimation = true;
    /// <summary>
    /// Copied into the brush when an image is set; changing it later does not affect faces already
    /// textured.
    /// </summary>
    private double m_dOpacite = 0.8;
    private bool m_bVisibleWIN32 = true;

    /// <summary>
    /// Rotation about (0,1,1), then the secondary one about (1,0,1); their angles are overwritten
    /// on every tick.
    /// </summary>
    RotateTransform3D m_clGroupRotateTransformY = null;
    RotateTransform3D m_clGroupRotateTransform2 = null;

    public CHostPage m_clMainPage;

    //----------------------------------------------------------------------------------------------
    public CChampCube3D() : base() {
      // Initialized comes before Loaded, so the models exist before they are attached to the
      // viewport.
      this.Initialized += _OnInitialized;
      this.Loaded += _OnLoaded;
    }

    #region propriétés
    //----------------------------------------------------------------------------------------------
    private string m_sNomImage;
    public string sValeur {
      get { return this.m_sNomImage; }
      set {
        this.m_sNomImage = value;
        if (IsInitialized) { // sinon l'image est posée par _OnInitialized, une fois les modèles créés
          bSetImage(this.m_sNomImage, 0);
        }

      }
    }
    //----------------------------------------------------------------------------------------------
    public bool bAnimation {
      get {
        return this.m_bAnimation;
      }
      set {
        this.m_bAnimation = value;
      }
    }
    //----------------------------------------------------------------------------------------------
    public double dOpacite {
      get {
        return this.m_dOpacite;
      }
      set {
        this.m_dOpacite = value;
      }
    }
    //----------------------------------------------------------------------------------------------
    public bool bVisibleWIN32 {
      get {
        return this.m_bVisibleWIN32;
      }
      set {
        this.m_bVisibleWIN32 = value;
      }
    }
    //----------------------------------------------------------------------------------------------
    public int nDureeAnimation {
      get {
        return m_nDureeAnimation;
      }
      set {
        m_nDureeAnimation = value;

        // dans le cas où on change en cours d'animation :
        _TermAnimation();
        _RotateModel();
      }
    }
    //----------------------------------------------------------------------------------------------
    #endregion propriétés

    //----------------------------------------------------------------------------------------------
    public void Rebuild3D() {
    }
    //----------------------------------------------------------------------------------------------
    public void InitRotationAuto() {
      // Starts the first cycle only; later cycles are chained by _OnRotateEnded.
      this._RotateModel();
    }
    //----------------------------------------------------------------------------------------------
    public bool bSetImage(string sNomImage, int nIndice) {

      // An empty name or an index outside 0..5 returns false without loading anything; a name that
      // is not an absolute URI makes the Uri constructor throw.
      if (sNomImage == "") {
        return false;
      }
      if (nIndice < 0) {
        return false;
      }
      if (nIndice >= 6) {
        return false;
      }

      BitmapImage myBitmapImage = new BitmapImage();

      myBitmapImage.BeginInit();
      myBitmapImage.UriSource = new Uri(sNomImage, UriKind.Absolute);
      myBitmapImage.EndInit();

      return _bSetImageFromBitmapImage(myBitmapImage, nIndice);
    }
    //----------------------------------------------------------------------------------------------
    public bool bSetImageImgMem(IntPtr pBuffer, long nSize, int nIndice) {

      // No index check here; the shared method rejects indices outside 0..5.
      BitmapImage bitmapImage = CWDXamlUtil.clGetImageFromWDBuffer(pBuffer, nSize);

      return _bSetImageFromBitmapImage(bitmapImage, nIndice);
    }
    //----------------------------------------------------------------------------------------------
    protected bool _bSetImageFromBitmapImage(BitmapImage clBitmapImage, int nIndice) {

      if (nIndice < 0) {
        return false;
      }
      if (nIndice >= 6) {
        return false;
      }

      // The bitmap is shown through an Image inside a VisualBrush, with the opacity taken from
      // m_dOpacite at this moment.
      Image image = new Image();
      image.Source = clBitmapImage;

      VisualBrush clBrush = new VisualBrush(image);
      clBrush.Opacity = m_dOpacite;

      MaterialGroup clMaterialGroup = new MaterialGroup();
      clMaterialGroup.Children.Add(new DiffuseMaterial(clBrush));

      // Replaces the material of the child at nIndice, so that child must be a GeometryModel3D and
      // _InitModels must already have run.
      GeometryModel3D clGeometryModel3D = (GeometryModel3D)m_clItemGroup.Children[nIndice];

      clGeometryModel3D.Material = clMaterialGroup;

      // Keeps only the most recently created brush, whatever face it went to.
      m_clBrush = clBrush;

      return true;
    }
    //----------------------------------------------------------------------------------------------
    protected void _OnLoaded(object sender, EventArgs e) {
      _InitViewPort3D();
    }

    //----------------------------------------------------------------------------------------------
    protected void _OnInitialized(object sender, EventArgs e) {
      // Models are built first so that the image deferred by sValeur has a face to land on.
      _InitModels();
      if (m_sNomImage != null) {
        bSetImage(m_sNomImage, 0);
      }
    }
    //----------------------------------------------------------------------------------------------
    public void _InitViewPort3D() {

      FrameworkElement clRootElement = this;
      // The assertion helpers have empty bodies, so these checks never stop execution.
      XASSERT(clRootElement != null);

      FrameworkElement pclViewportready = CWDXamlUtil.clFindViewport3D(clRootElement);
      XASSERTC(pclViewportready != null, "_clFindViewport3D a renvoyé null");

      m_clMainViewport3D = pclViewportready as Viewport3D;
      XASSERT(m_clMainViewport3D != null);

      ModelVisual3D pclModelVisual3D = new ModelVisual3D();

      pclModelVisual3D.Content = m_clMainGroup;

      m_clMainViewport3D.Children.Add(pclModelVisual3D);

    }

    //----------------------------------------------------------------------------------------------
    private Vector3D _clGetAxeDeRotation() {
      Vector3D clAxis = new Vector3D(0, 1, 1);
      return clAxis;
    }
    //----------------------------------------------------------------------------------------------
    private Vector3D _clGetAxeSecondaire() {
      Vector3D clAxis = new Vector3D(1, 0, 1);
      return clAxis;
    }
    //----------------------------------------------------------------------------------------------
    public void _InitModels() {

      // Reusing and clearing the group keeps any visual that already holds it pointing at the
      // rebuilt content.
      if (m_clMainGroup == null) {
        m_clMainGroup = new Model3DGroup();
      } else {
        // Attention à bien clearer car on peut la rappeler après le 1er init.
        m_clMainGroup.Children.Clear();
      }

      //-------------------------------------------

      Vector3D clAxis = _clGetAxeDeRotation();

      // Starts at angle 0; _OnStepAnimation sets the real angle on each tick.
      m_clGroupRotateTransformY = new RotateTransform3D(
        new AxisAngleRotation3D(clAxis, 0),
        new Point3D(0, 0, 0)
        );

      //-------------------------------------------

      Vector3D clAxisSecondaire = _clGetAxeSecondaire();

      m_clGroupRotateTransform2 = new RotateTransform3D(
        new AxisAngleRotation3D(clAxisSecondaire, 0),
        new Point3D(0, 0, 0)
        );

      //-------------------------------------------

      Transform3DCollection clTransform3DCollection = new Transform3DCollection();

      // A Transform3DGroup applies its children in order, so the primary rotation is applied
      // before the secondary one.
      clTransform3DCollection.Add(m_clGroupRotateTransformY);
      clTransform3DCollection.Add(m_clGroupRotateTransform2);

      Transform3DGroup clTransformGroup = new Transform3DGroup();

      clTransformGroup.Children = clTransform3DCollection;

      m_clMainGroup.Transform = clTransformGroup;

      //-------------------------------------------
      m_clModelLights = new Model3DGroup();

      AmbientLight ambiantLight = new AmbientLight(Colors.White);

      // The clone's rotations are separate objects that stay at angle 0, so the lights follow only
      // the parent group's rotation.
      m_clModelLights.Transform = clTransformGroup.Clone();
      m_clModelLights.Children.Add(ambiantLight);

      // Attention l'ordre est important pour que les Lights soient
      // apppliquée correctement !
      m_clMainGroup.Children.Add(m_clModelLights);
      //-------------------------------------------

      m_clItemGroup = __clGetMain3DGroup();
      m_clMainGroup.Children.Add(m_clItemGroup);

    }
    //------------------------------------------------------------------------------------------
    protected void _RotateModel() {
      // With the defaults, 3500 × 5 = 17500 ms for one cycle, during which the angle runs from 0
      // to 1800 degrees.
      int nTime2 = m_nDureeAnimation * m_nDifferentielDeVitesse;

      m_clAnim = new DoubleAnimation();
      m_clAnim.From = 0;
      m_clAnim.To = 360 * m_nDifferentielDeVitesse;     // vitesse différente entre les 2 axes !
      // With no begin time, the clock does not start by itself; Controller.Begin below starts it.
      m_clAnim.BeginTime = null;
      m_clAnim.Duration = new System.TimeSpan(0, 0, 0, 0, nTime2);

      m_clAnimationClock = m_clAnim.CreateClock();

      // A fresh detached rotation per cycle, driven only by this cycle's clock.
      m_clRotation3DUnusedPourAnim = new AxisAngleRotation3D();

      m_clRotation3DUnusedPourAnim.ApplyAnimationClock(
        AxisAngleRotation3D.AngleProperty, m_clAnimationClock);

      // Ticks drive the cube and completion chains the next cycle; both handlers ignore any clock
      // other than the current one.
      m_clAnimationClock.CurrentTimeInvalidated += _OnStepAnimation;
      m_clAnimationClock.Completed += _OnRotateEnded;

      m_clAnimationClock.Controller.Begin();
    }


    protected void _OnRotateEnded(object sender, EventArgs args) {

      XASSERT(sender != null);
      if (sender == null) {
        return;
      }

      Clock clClock = sender as Clock;
      XASSERT(clClock != null);

      // Events from an older clock are dropped so that a replaced cycle cannot restart or move the
      // cube.
      if (clClock != m_clAnimationClock) {
        return;
      }

      XASSERT(clClock == m_clAnimationClock);

      if (clClock == null) {
        return;
      }

      // Only a clock that ran to its end holds its final value in the Filling state; a clock
      // stopped through its controller is in the Stopped state and is not restarted here.
      if (clClock.CurrentState != ClockState.Filling) {
        return;
      }

      // pareil que le OnStep
      clClock.Completed -= _OnRotateEnded;
      clClock.CurrentTimeInvalidated -= _OnStepAnimation;
      clClock = null;

      if (bAnimation) {
        _RotateModel();
      }
    }

    //----------------------------------------------------------------------------------------------
    protected void _TermAnimation() {
      if (m_clAnimationClock != null) {
        // Stopping and removing the clock releases its hold on the angle; the handlers are
        // detached so it cannot trigger a restart.
        m_clAnimationClock.Controller.Stop();
        m_clAnimationClock.Controller.Remove();
        m_clAnimationClock.Completed -= _OnRotateEnded;
        m_clAnimationClock.CurrentTimeInvalidated -= _OnStepAnimation;
        m_clAnimationClock = null;
      }

      if (m_clAnim != null) {
        m_clAnim = null;
      }
    }
    //----------------------------------------------------------------------------------------------
    protected void _OnStepAnimation(object sender, EventArgs args) {
      XASSERT(sender != null);
      if (sender == null) {
        return;
      }

      Clock clClock = sender as Clock;
      XASSERT(clClock != null);

      if (clClock != m_clAnimationClock) {
        return;
      }

      XASSERTC(clClock == m_clAnimationClock,
        "Clock Différentes !");

      if (clClock == null) {
        return;
      }

      AxisAngleRotation3D axisAngleRotation = m_clGroupRotateTransformY.Rotation as AxisAngleRotation3D;
      AxisAngleRotation3D axisAngleRotation2 = m_clGroupRotateTransform2.Rotation as AxisAngleRotation3D;

      // Example at mid-cycle: an animated angle of 900 gives the primary rotation 900 degrees and
      // the secondary -900 / 5 = -180 degrees.
      axisAngleRotation.Angle = m_clRotation3DUnusedPourAnim.Angle;
      axisAngleRotation2.Angle = -m_clRotation3DUnusedPourAnim.Angle / m_nDifferentielDeVitesse;

    }

    //------------------------------------------------------------------------------------------
    private Model3DGroup __clGetMain3DGroup() {

      Model3DGroup clMeshDuCube3D;
      try {
        // Possibilité de récupérer une ressource comme ça !!!
        clMeshDuCube3D = this.FindResource("MeshDuCube3D") as Model3DGroup;

      } catch (Exception e) {
        XASSERTC(false, e.Message.ToString());
        return null;
      }
      // Cloning gives this control its own copy, so replacing face materials does not alter the
      // shared resource.
      return clMeshDuCube3D.Clone();
    }

    //------------------------------------------------------------------------------------------
    private static void XASSERT(bool bCOndition) {
    }
    //------------------------------------------------------------------------------------------
    private static void XASSERTC(bool bCOndition, string sMessage) {
    }

  } // end of class

} // end of namespace
