/*
 * Shows the list's items as a rotating 3D carousel inside a Viewport3D found in the visual tree,
 * with the items placed on a circle around one axis under a shared transform group (scale, main
 * rotation, observer tilt, translation). Rotation runs through a DoubleAnimation clock that
 * animates a detached AxisAngleRotation3D; on each tick the angle is copied into the main
 * rotation, item models are re-sorted back to front, and items can be turned to face the viewer.
 * Automatic rotation is a chain of single steps, each started from the completion handler while
 * m_bRotationAutomatique stays set, and mouse drag, wheel and click start replacement animations.
 * _InitModels must run (on Initialized) before setters that touch the transforms, and
 * _InitViewPort3D (on Loaded) before hit testing or auto zoom can act. A click selection sets
 * m_bInSelectionParClic, which blocks the other mouse handlers until the rotation ends and the
 * "Selection" event goes to the host page.
 */
using System;
using System.IO;
using System.Collections;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

namespace telrevia
{
	/// <summary>
	/// Implements IComparer so that it can sort its own 3D models by their distance from the
	/// camera.
	/// </summary>
	public class CChampListe3D : System.Windows.Controls.ListBox, System.Collections.IComparer
	{

		/// <summary>
		/// Event name sent to the host page when a rotation started by a click ends.
		/// </summary>
		public const string sNOMEVE_SELECTION = "Selection";
		/// <summary>
		/// Index of the selected item, or -1 when none is selected. ListeSelect stores it without a
		/// range check.
		/// </summary>
		private int m_nNumSelectedItem = -1;
		private bool m_bVertical = false;
		/// <summary>
		/// When true, the carousel turns around Z and the items lie in the XY plane.
		/// </summary>
		private bool m_bModeMoulin = false;
		private double m_dRayon = 2.2;
		// Le rayon pour diminuer : setter 2.0 si composant créé en trop petit !!
		private double m_dAngleParPas = 15;
		private int m_nDureeDuPas = 500;
		private double m_dOpaciteNonSel = 0.8;
		/// <summary>
		/// Tilt around the secondary axis: 15 when horizontal, -13 when vertical.
		/// </summary>
		private double m_dAngleObservateur = 15;
		private double m_dZoom = 1.0;
		/// <summary>
		/// A strictly positive value replaces the result of the auto zoom.
		/// </summary>
		private double m_dForceZoom = 0;
		public bool m_bItemFaceUser = true; // tourner en 2D par rapport à l'observateur
		private bool m_bAnimation = true;
		/// <summary>
		/// Checked by _OnRotateEnded to chain the next step. _StopAnimation clears it.
		/// </summary>
		private bool m_bRotationAutomatique = false;
		/// <summary>
		/// While false, animation ticks are ignored and no step is started.
		/// </summary>
		private bool m_bVisibleWIN32 = true;
		
		#region Les transformations à jouer
		//  Ordre final (à l'envers sur les schémas)  : scale rotation1 rotation2 translation
		private RotateTransform3D m_clGroupRotateTransformY; // la grande rotation sur l'axe principal
		private RotateTransform3D m_clGroupRotateTransformY2; // rotation entre l'observateur et la vertical
		private TranslateTransform3D m_clGroupTranslateTransform;
		private ScaleTransform3D m_clGroupScaleTransform; // le zoom
		#endregion

		/// <summary>
		/// Root group holding the lights and the items, and carrying the shared transform group.
		/// </summary>
		private Model3DGroup m_clMainGroup;
		/// <summary>
		/// Holds each item's clItemGroup. Child order is the drawing order and is re-sorted by
		/// distance.
		/// </summary>
		private Model3DGroup m_clModelItems;
		private Model3DGroup m_clModelLights;

		private System.Windows.Controls.Viewport3D m_clMainViewport3D;
		/// <summary>
		/// Clock of the running rotation. Callbacks from any other clock are treated as out of date
		/// and ignored.
		/// </summary>
		private AnimationClock m_clAnimationClock;
		private DoubleAnimation m_clAnim;
		/// <summary>
		/// Animated target that is never added to the scene. Its interpolated Angle is copied into
		/// the main rotation on each tick.
		/// </summary>
		private AxisAngleRotation3D m_clRotation3DUnusedPourAnim;

		// Pour les clicks souris
		public CHostPage m_clMainPage;
		private Point m_clPosSouriClic;
		private double m_dAngleClic;
		/// <summary>
		/// Set while a click-driven rotation to an item runs. It blocks mouse handling until
		/// _OnRotateEnded clears it.
		/// </summary>
		private bool m_bInSelectionParClic;

		public TextBlock m_clLibelleSurvol; // Une textblock qui doit être mis à jour quand on passe souris le dessus

		/// <summary>
		/// Best hit found so far; nFindElementFromPosXY resets these three fields before each
		/// search.
		/// </summary>
		private CWDListBox3DItem m_clHitTest;
		private double m_dHitTestDistance;
		private int m_nHitTestIndice;

		/// <summary>
		/// Model creation waits for Initialized and viewport attachment waits for Loaded, because
		/// the Viewport3D is looked up in the tree.
		/// </summary>
		public CChampListe3D()
		{
			Initialized += _OnInitialized;
			Loaded += _OnLoaded;
		}
		#region "Propriétés à définir"
		public int nValeur // /! Le nom n'a pas d'importance !!
		{
			get { return m_nNumSelectedItem; }
			// Selects the item, but only rotates to it when animation is off. While animation is
			// on, the carousel keeps turning.
			set
			{
				ListeSelect(value); // 0 based.
									// requete rotation ?
				if ((m_nNumSelectedItem >= 0)
				&& (!m_bAnimation))
				{
					RotateToElement(m_nNumSelectedItem);
				}
			}
		}
		public bool bVertical
		{
			get { return m_bVertical; }
			// Switching orientation changes the tilt by 28 degrees (15 to -13), then rebuilds the
			// transforms and items and restarts automatic stepping.
			set
			{
				m_bVertical = value;
				if (!m_bVertical)
				{
					dAngleObservateur = 15;
				}
				else
				{
					dAngleObservateur = -13;
				} // angle = 15 si horizontal et -13 si vertical

				// New transforms read m_dAngleObservateur, so the new tilt takes effect here. The
				// item group is replaced by an empty one, which Rebuild3D refills.
				_InitModels();
				Rebuild3D();
				InitRotationAuto();
			}
		}
		public bool bAnimation
		{
			get { return m_bAnimation; }
			// Sets both flags. During a click rotation only the flags change, and the running
			// rotation is left to finish.
			set
			{
				m_bAnimation = value;
				m_bRotationAutomatique = value;
				if (m_bInSelectionParClic)
				{
					return;
				}
				if (m_bAnimation)
				{
					_LanceAnimSurUnPas();
				}
				else
				{
					_StopAnimation();
				}
			}
		}
		public double dOpacite
		{
			get { return m_dOpaciteNonSel; }
			// Applies the non-selected opacity to every item currently in the list.
			set
			{
				m_dOpaciteNonSel = value;
				for (var i = 0; i < Items.Count; i++)
				{
					CWDListBox3DItem item = (CWDListBox3DItem)Items[i];
					item.SetOpacite(m_dOpaciteNonSel);
				}
			}
		}
		public double dAngleObservateur
		{
			get { return m_dAngleObservateur; }
			// Needs the transforms from _InitModels. Auto zoom runs only when the angle changes by
			// more than 20 degrees, for example from 15 to -13.
			set
			{
				double dOld = m_dAngleObservateur;
				m_dAngleObservateur = value;
				((AxisAngleRotation3D)m_clGroupRotateTransformY2.Rotation).Angle = m_dAngleObservateur;
				Boolean bAutoZoom = false;
				if (Math.Abs(dOld - m_dAngleObservateur) > 20) bAutoZoom = true;
				// Les zooms peuvent être calculés en fonction du aangle d'observation
				if (bAutoZoom)
				{
					_AutoZoom();
				}
			}
		}
		public bool bVisibleWIN32
		{
			get { return m_bVisibleWIN32; }
			// Hiding stops the animation. Showing restarts automatic stepping unless it is already
			// on.
			set
			{
				m_bVisibleWIN32 = value;
				if (m_bVisibleWIN32)
				{
					InitRotationAuto();
				}
				else
				{
					_StopAnimation();
				}
			}
		}
		#endregion
		#region "Autres propriétés"
		public int nDureeAnimation
		{
			// Duration of a full turn: 500 ms × (360 / 15) = 12000 ms.
			get { return m_nDureeDuPas * (360 / (int)m_dAngleParPas); }
			set
			{
				// Inverse of the getter: 12000 × 15 / 360 = 500 ms per step. Values under 24 (at
				// 15 degrees per step) truncate to 0 and are clamped to 10.
				m_nDureeDuPas = (int)(value * m_dAngleParPas / (360));
				if (m_nDureeDuPas <= 0) { m_nDureeDuPas = 10; } // question de sécurité
				_StopAnimation();
				InitRotationAuto();
			}
		}

		/// <summary>
		/// zoom pour mettre les éléments plus petits (valeur typiquement dans les 0.7 à 1.0)
		///  sur un scroll wheel, la zoom augmente. Cela borne les valeurs existante.
		/// </summary>
		public double dZoom
		{
			get { return m_dZoom; }
			set
			{
				// Applies a uniform scale to the shared transform, which must already exist.
				m_dZoom = value;
				m_clGroupScaleTransform.ScaleX = m_dZoom;
				m_clGroupScaleTransform.ScaleY = m_dZoom;
				m_clGroupScaleTransform.ScaleZ = m_dZoom;
			}
		}
		public double dForceZoom
		{
			get { return m_dForceZoom; }
			set
			{
				// Takes effect at once when positive. Zero or less only turns the override off and
				// leaves the current zoom.
				m_dForceZoom = value; // si strictement positif, force le zoom
				if (m_dForceZoom > 0)
					dZoom = m_dForceZoom;
			}
		}
		public double dGetRayon()
		{
			return m_dRayon;
		}
		#endregion

		#region amorce items de listboxs 3D
		public void InitRotationAuto()
		{
			// Does nothing if stepping is already on; otherwise it starts one step from the
			// current angle.
			if (m_bRotationAutomatique)
			{
				return; // déjà à demarré
			}
			m_bRotationAutomatique = true;
			_LanceAnimSurUnPas();
		}

		public void ListeSupprimeTout()
		{
			Items.Clear();
		}

		public void ListeAjoute(string sLibelle, string sNomImage)
		{
			// The item is only added to Items here. Its 3D model is built later by Rebuild3D.
			CWDListBox3DItem clNewItem = new CWDListBox3DItem(this);
			clNewItem.sLibelle = sLibelle;
			clNewItem.sNomImageSrc = sNomImage;
			clNewItem.Init(IntPtr.Zero, 0);  // par défaut l'image a un nom
			AddChild(clNewItem);
		}
		public void ListeAjouteImgMem(string sLibelle, IntPtr pBuffer, long nSize)
		{
			CWDListBox3DItem clNewItem = new CWDListBox3DItem(this);
			clNewItem.sLibelle = sLibelle;
			// The image comes from the memory buffer, so no source name is set.
			clNewItem.sNomImageSrc = "";
			clNewItem.Init(pBuffer, nSize);
			AddChild(clNewItem);
		}

		public void Rebuild3D()
		{
			Rebuild3D(true);
		}
		public void Rebuild3D(bool bAutoZoom)
		{
			// Stops any running rotation, which also clears the automatic flag, before the item
			// models are replaced.
			_StopAnimation();
			m_clModelItems.Children.Clear();
			_Build3DItems();
			if (bAutoZoom)
			{
				_AutoZoom(); // il ne reste que les images déjà calées !
			}
			if (m_bRotationAutomatique)
			{
				_LanceAnimSurUnPas();
			}
		}

		public bool bEstVide()
		{
			return ((Items.Count) == 0);
		}

		public int nListeOccurrence()
		{
			return Items.Count;
		}
		#endregion
		/// <summary>
		/// Only items whose state differs are updated. An index outside 0..Count-1, such as -1,
		/// deselects every item and is still stored.
		/// </summary>
		public void ListeSelect(int nNumItem)
		{
			for (var iIndex = 0; iIndex < Items.Count; iIndex++)
			{
				CWDListBox3DItem clItem = (CWDListBox3DItem)Items[iIndex];
				bool bSelected = (iIndex == nNumItem);
				if (clItem.bSelected != bSelected)
				{
					clItem.bSelected = bSelected;
				}
			}
			m_nNumSelectedItem = nNumItem;
		}

		public int nFindElementFromPosXY(Point clPoint)
		{
			// pour la recherche
			m_clHitTest = null;
			// Large sentinel distance, so the first item hit always becomes the best one.
			m_dHitTestDistance = 9999999;
			m_nHitTestIndice = -1;
			// Requires the viewport from _InitViewPort3D. Returns -1 when the point hits no item.
			VisualTreeHelper.HitTest(m_clMainViewport3D, null, nHTResultCallBack, new PointHitTestParameters(clPoint));
			return m_nHitTestIndice;
		}
		/// <summary>
		/// Called once for each 3D hit. It keeps the item whose group directly contains the hit
		/// model when that hit is closer than the best so far.
		/// </summary>
		public HitTestResultBehavior nHTResultCallBack(System.Windows.Media.HitTestResult result2d)
		{
			RayMeshGeometry3DHitTestResult result3d = result2d as RayMeshGeometry3DHitTestResult;
			Model3D hit = result3d.ModelHit;
			for (var iIndex = 0; iIndex < Items.Count; iIndex++)
			{
				CWDListBox3DItem clItem = (CWDListBox3DItem)Items[iIndex];
				if ((clItem.clItemGroup.Children.Contains(hit)) && (result3d.DistanceToRayOrigin < m_dHitTestDistance))
				{
					// test marche pas avec objet Unrevealed !!!!!
					m_clHitTest = clItem;
					m_dHitTestDistance = result3d.DistanceToRayOrigin;
					m_nHitTestIndice = iIndex;
				}
			}
			// Continue so that every hit along the ray is examined and the nearest item wins.
			return HitTestResultBehavior.Continue;
		}

		#region sort shape comme IComparer (obj, obj)
		// comme compare(A,B)     +   -ldistA    -distB
		// retourne -1 si A>B,   +1 si B>A    0 si A=B
		public int Compare(object clA, object clB)
		{
			var clAAsModelSh = clA as Model3D;
			var clBAsModelSh = clB as Model3D;
			return Compare(clAAsModelSh, clBAsModelSh);
		}
		/// <summary>
		/// Uses the min corner of each model's bounds, moved by the root transform. The model
		/// farther from the assumed camera at (0, 1.5, 10) sorts first. For example, distances 12
		/// and 8 return -1, so A is drawn before B.
		/// </summary>
		public int Compare(Model3D clA, Model3D clB)
		{
			//  Il s'agit bien de positions 3D !
			Point3D pA = new Point3D(clA.Bounds.X, clA.Bounds.Y, clA.Bounds.Z);
			Point3D pB = new Point3D(clB.Bounds.X, clB.Bounds.Y, clB.Bounds.Z);

			// à jour la bonne transfo !
			pA = m_clMainGroup.Transform.Transform(pA);
			pB = m_clMainGroup.Transform.Transform(pB);
			// La caméra est en 0,  1.5,  10 !
			Point3D pCamera = new Point3D(0, 1.5, 10);
			double dDistA = Math.Sqrt(Math.Pow(pA.X - pCamera.X, 2) + Math.Pow(pA.Y - pCamera.Y, 2) + Math.Pow(pA.Z - pCamera.Z, 2));
			double dDistB = Math.Sqrt(Math.Pow(pB.X - pCamera.X, 2) + Math.Pow(pB.Y - pCamera.Y, 2) + Math.Pow(pB.Z - pCamera.Z, 2));
			if (dDistA == dDistB)
			{
				return 0;
			}
			else if (dDistA > dDistB)
			{
				return -1;
			}
			else
			{
				return 1;
			}
		}

		/// <summary>
		/// Copies the children, sorts them with this comparer, then re-adds them far to near so
		/// that transparent items blend over those behind them.
		/// </summary>
		protected void TrieObjet3DParDistance()
		{
			//  Créée une arrayliste à partir de m_clModelItems
			int nCount = m_clModelItems.Children.Count;
			ArrayList clArray = new ArrayList(nCount);
			for (var i = 0; i < nCount; i++)
			{
				clArray.Add(m_clModelItems.Children[i]);
			}

			// Trie !
			clArray.Sort(this); // utilise self comme IComparer pour trier de cette façon les shapes !
			m_clModelItems.Children.Clear();

			// Reconstruit l'objet à 2 partir de l'arraylist "triée"
			for (var i = 0; i < nCount; i++)
			{
				m_clModelItems.Children.Add(clArray[i] as Model3D);
			}

		}
		#endregion
		/// <summary>
		/// Forwards the event name to the host page when one is set, and always returns true.
		/// </summary>
		public bool bEvePourOBJ(string sNomEve)
		{
			if (m_clMainPage != null)
			{
				m_clMainPage.SimuleXAMLEvent(this, sNomEve);
			}
			return true;
		}
		public void OnLButtonUp(object clSender, System.Windows.Input.MouseButtonEventArgs clEventArg)
		{
			if (m_bInSelectionParClic) { return; }
			Point ptPos = clEventArg.GetPosition(this);
			int nItemId;
			// A press and release within a 12×12 pixel square around the press point count as a
			// click. Larger moves are treated as drags.
			int nTolerence = 6; // Pixels
			Rect rcTolerance = new System.Windows.Rect(m_clPosSouriClic.X - nTolerence, m_clPosSouriClic.Y - nTolerence, nTolerence * 2, nTolerence * 2);
			if (!rcTolerance.Contains(ptPos)) { return; }

			nItemId = nFindElementFromPosXY(ptPos);
			if (nItemId != -1)
			{
				ListeSelect(nItemId);
				// The flag is set before rotating, so the Selection event fires when this rotation
				// completes.
				m_bInSelectionParClic = true;
				RotateToElement(nItemId);
			}
		}
		public void OnMouseWheel(object clSender, System.Windows.Input.MouseWheelEventArgs clWheelEventArg)
		{
			if (m_bInSelectionParClic) { return; }
			double d0 = _dCurrentRotationAngle();
			int nCount = nListeOccurrence();
			// Leaves early on an empty list.
			if (nCount == 0) return; // Argh

			m_bRotationAutomatique = false;
			// Integer division: one notch of 120 gives -1 item, and with 8 items that is -45
			// degrees. A delta smaller than 120 gives 0.
			var iTotalDelta = -clWheelEventArg.Delta / 120;
			double dTargetAngle = iTotalDelta * 360 / nCount;
			//  -120 par delta !
			int nDuration = 100; // en millisecondes
								 //  Attention : utilise @ "To" : tolérant à des changements de vitesse rapides. 
			if (m_clAnim == null)
			{
				_RotateModel(d0, d0 + dTargetAngle, nDuration);
			}
			else
			{
				// The new target is added to the pending target, so quick notches add up instead
				// of restarting from the current angle. To is read before _StopAnimation drops
				// m_clAnim.
				var dCurrentDest = (double)m_clAnim.To;
				_StopAnimation();
				m_bRotationAutomatique = false; // sinon va relancer l'animation suite ou update ?
				_RotateModel(d0, dCurrentDest + dTargetAngle, nDuration);
			}
		}
		public void onMouseEnter(object clSender, System.Windows.Input.MouseEventArgs clMouseEventArg)
		{
			if (m_bInSelectionParClic) { return; }
			_StopAnimation();
		}
		public void onMouseLeave(object clSender, System.Windows.Input.MouseEventArgs clMouseEventArg)
		{
			if (m_bInSelectionParClic) { return; }
			// Toggles the state: when stepping was on it is stopped, otherwise stepping is turned
			// on and a step starts.
			if (m_bRotationAutomatique)
			{
				_StopAnimation();
			}
			else
			{
				m_bRotationAutomatique = true;
				_LanceAnimSurUnPas();
			}
		}
		public void onLButtonDown(object clSender, System.Windows.Input.MouseEventArgs clMouseEventArg)
		{
			if (m_bInSelectionParClic) { return; }
			// Press position and angle are the reference for both dragging and the click
			// tolerance.
			m_clPosSouriClic = clMouseEventArg.GetPosition(this);
			m_dAngleClic = _dCurrentRotationAngle();
		}
		public void onMouseMove(object clSender, System.Windows.Input.MouseEventArgs clMouseEventArg)
		{
			if (m_bInSelectionParClic) { return; }
			Point clPos = clMouseEventArg.GetPosition(this);
			if (clMouseEventArg.LeftButton == MouseButtonState.Pressed)
			{
				double dAngleCourant = _dCurrentRotationAngle();
				var iDelta = (int)(clPos.Y - m_clPosSouriClic.Y);
				if (!m_bVertical)
				{
					iDelta = (int)(clPos.X - m_clPosSouriClic.X);
				}
				// The full width (or height when vertical) maps to 360 degrees. With a width of
				// 400, a 100-pixel move right gives the press angle + 90. Duration 0 jumps to the
				// angle at once.
				double dTargetAngle = m_dAngleClic + iDelta * 360.0 / (m_bVertical ? this.ActualHeight : this.ActualWidth);
				int iDuration = 0;
				_RotateModel(dAngleCourant, dTargetAngle, iDuration);
				// Returning here skips the stop below, so dragging does not clear the animation
				// state.
				return;
			}
			else
			{
				// Without a pressed button, the hover label shows the item under the pointer, or
				// an empty text when there is none.
				if (m_clLibelleSurvol != null)
				{
					int nItemId = nFindElementFromPosXY(clPos);
					string sTexte = "";
					if (nItemId != -1)
					{
						var clItem = (Items[nItemId] as CWDListBox3DItem);
						sTexte = clItem.sLibelle;
					}
					m_clLibelleSurvol.Text = sTexte;
				}
			}
			_StopAnimation();
		}
		public void RotateToElement(int nNumItem)
		{
			double dAngleCourant = _dCurrentRotationAngle();
			int nCount = nListeOccurrence();
			if (nCount == 0)
			{
				return;
			}
			// Integer arithmetic. With 4 items, item 1 gives 0 and item 0 gives -90, which becomes
			// 270.
			double dTargetAngle = nNumItem * 360 / nCount - 90;
			// angle oppposé
			if (dTargetAngle < 0)
			{
				dTargetAngle = dTargetAngle + 360;
			}
			//on double le tour pour aller vers angle la plus petite
			if (dAngleCourant > (dTargetAngle + 180))
			{
				dTargetAngle = dTargetAngle + 360;
			}
			if (dAngleCourant < (dTargetAngle - 180))
			{
				dTargetAngle = dTargetAngle - 360;
			}
			m_bRotationAutomatique = false; // sinon va relancer l'animation suite ou update ?
			int nDuration = 400; // en millisecondes
			_RotateModel(dAngleCourant, dTargetAngle, nDuration);
		}

		public Model3DGroup clFindModel3DGroup()
		{
			// On doit aller chercher plus haut dans l'arbre 3D en fait, si on est contenu dans un MegaGroupe3D
			return null;
		}

		#region Evenements

		protected void _OnLoaded(object sender, EventArgs e)
		{
			_InitViewPort3D();
		}

		protected void _OnInitialized(object sender, EventArgs e)
		{
			_InitModels();
		}

		#endregion

		#region animation progress !
		protected double _dCurrentRotationAngle()
		{
			// Angle of the main rotation, which _OnStepAnimation updates from the detached
			// rotation.
			return ((AxisAngleRotation3D)m_clGroupRotateTransformY.Rotation).Angle;
		}

		protected void _RotateModel(double dStartAngle, double dEndAngle, int nDuration)
		{
			// With no clock, only m_clAnim is cleared. An existing clock is not stopped here; its
			// callbacks stop counting once a new clock replaces it.
			if (m_clAnimationClock == null)
			{
				_TermAnimation();
			}
			// A single 360 shift brings the start into range and moves the end by the same amount,
			// keeping the span. For example, 370→385 becomes 10→25.
			if (dStartAngle > 360)
			{
				dStartAngle -= 360;
				dEndAngle -= 360;
			}
			if (dStartAngle < 0)
			{
				dStartAngle += 360;
				dEndAngle += 360;
			}
			m_clAnim = new DoubleAnimation();
			m_clAnim.From = dStartAngle;
			m_clAnim.To = dEndAngle;
			m_clAnim.BeginTime = null;
			m_clAnim.Duration = new System.TimeSpan(0, 0, 0, 0, nDuration);
			// Quelle que soit la façon dont on rajoute des paliers de rotation, cela ne change pas !
			m_clAnimationClock = m_clAnim.CreateClock();
			// A fresh detached rotation per animation receives the interpolated angle.
			m_clRotation3DUnusedPourAnim = new AxisAngleRotation3D();
			m_clRotation3DUnusedPourAnim.ApplyAnimationClock(AxisAngleRotation3D.AngleProperty, m_clAnimationClock);
			m_clAnimationClock.CurrentTimeInvalidated += _OnStepAnimation;
			m_clAnimationClock.Completed += _OnRotateEnded;
			// Handlers are attached before Begin so that the first tick is seen.
			m_clAnimationClock.Controller.Begin();
		}
		protected void _OnStepAnimation(object sender, EventArgs args)
		{
			if (!bVisibleWIN32)
			{
				return;
			}
			XASSERT(sender != null);
			if (sender == null) { return; }
			Clock clClock = sender as Clock;
			XASSERT(clClock != null);
			// Callbacks from a replaced clock are ignored.
			if (clClock != m_clAnimationClock) { return; } // clock périmée !
			XASSERT(clClock == m_clAnimationClock, "Clock Différentes !");
			if (clClock == null)
			{
				return;
			}
			AxisAngleRotation3D objRotY = m_clGroupRotateTransformY.Rotation as AxisAngleRotation3D;
			objRotY.Angle = m_clRotation3DUnusedPourAnim.Angle; // recopie valeur interpolée par framwork D3
			// Re-sorts by distance on every tick because the rotation changes which items are in
			// front.
			TrieObjet3DParDistance(); // sort à chaque étape de l'anim, probablement des optim !
			if (!m_bItemFaceUser) { return; }
			for (var i = 0; i < Items.Count; i++)
			{
				var clItem = (Items[i] as CWDListBox3DItem);
				var dAngleItem = clItem.m_dAngleY;
				// Picture must rotate 'back' relative to the real rotation !
				double d2 = -dAngleItem - _dCurrentRotationAngle();
				RotateTransform3D clGroupRotateTransformMine = clItem.m_clGroupRotate2;
				if (clGroupRotateTransformMine != null)
				{
					var myQRotation2 = clGroupRotateTransformMine.Rotation as AxisAngleRotation3D;
					myQRotation2.Angle = d2;
				}
			}
		}
		protected void _OnRotateEnded(object sender, EventArgs args)
		{
			XASSERT(sender != null);
			if (sender == null) { return; }
			Clock clClock = sender as Clock;
			XASSERT(clClock != null);
			if (clClock != m_clAnimationClock) { return; } // clock périmée !
			XASSERT(clClock == m_clAnimationClock);
			if (clClock == null)
			{
				return;
			}
			// Desactive Esconde message événement !
			clClock.Completed -= _OnRotateEnded;
			clClock.CurrentTimeInvalidated -= _OnStepAnimation;
			clClock = null;
			// A click rotation ends by clearing its flag and firing Selection. Otherwise, a set
			// automatic flag starts the next step, which is what keeps the carousel turning.
			if (m_bInSelectionParClic)
			{
				m_bInSelectionParClic = false;
				bEvePourOBJ(sNOMEVE_SELECTION);
			}
			else
			{
				if (m_bRotationAutomatique)
				{
					_LanceAnimSurUnPas();
				}
			}
		}

		protected void _LanceAnimSurUnPas()
		{
			XASSERT(!m_bInSelectionParClic);
			var dCurrentRot = _dCurrentRotationAngle();
			// One step of m_dAngleParPas degrees over m_nDureeDuPas milliseconds from the current
			// angle.
			double dNewDest = dCurrentRot + m_dAngleParPas;
			_RotateModel(dCurrentRot, dNewDest, m_nDureeDuPas);
		}
		protected void _StopAnimation()
		{
			XASSERT(!m_bInSelectionParClic); // la gestion est plus complexe !
			// Clears the automatic flag, so continuous rotation only resumes through
			// InitRotationAuto or a setter that starts a step.
			m_bRotationAutomatique = false;
			_TermAnimation();
		}

		protected void _TermAnimation()
		{
			// Pour anim arret
			// on s'arrête "pseudo proprement". idemcode de _OnRotateEnded
			if (m_clAnimationClock != null)
			{
				double dCurrentRot = _dCurrentRotationAngle(); // pour verif
				// Stopping and removing the clock ends its control of the detached rotation. The
				// main rotation keeps the last copied angle.
				m_clAnimationClock.Controller.Stop();
				m_clAnimationClock.Controller.Remove(); // sinon crash FW4
				m_clAnimationClock.Completed -= _OnRotateEnded;
				m_clAnimationClock.CurrentTimeInvalidated -= _OnStepAnimation;
				m_clAnimationClock = null;
				XASSERT(dCurrentRot == _dCurrentRotationAngle());
			}
			if (m_clAnim != null)
			{
				// Dropping m_clAnim tells OnMouseWheel that no target is pending.
				m_clAnim = null;
			}
		}
		#endregion

		#region Gestionviewport3d
		/// <summary>
		/// Carousel axis: Z in mill mode, X when vertical, Y otherwise.
		/// </summary>
		private Vector3D _clGetAxeDeRotation()
		{
			Vector3D clAxeRot;
			if (m_bModeMoulin)
			{
				clAxeRot = new Vector3D(0, 0, 1);
			}
			else
			{
				if (m_bVertical)
				{
					clAxeRot = new Vector3D(1, 0, 0);
				}
				else
				{
					clAxeRot = new Vector3D(0, 1, 0);
				}
			}
			return clAxeRot;
		}
		/// <summary>
		/// Tilt axis, perpendicular to the carousel axis outside mill mode: Y when vertical, X
		/// otherwise.
		/// </summary>
		private Vector3D _clGetAxeSecondaire()
		{
			Vector3D clAxeRot;
			if (m_bVertical)
			{
				clAxeRot = new Vector3D(0, 1, 0); // c'est le contraire de l'axe principal !
			}
			else
			{
				clAxeRot = new Vector3D(1, 0, 0);
			}
			return clAxeRot;
		}


		public void _InitViewPort3D()
		{
			FrameworkElement clFE = this;
			XASSERT(clFE != null);
			FrameworkElement clVP3D = _clFindViewport3D(clFE);
			XASSERT(clVP3D != null, "_clFindViewport3D a renvoyé null");
			m_clMainViewport3D = (clVP3D as Viewport3D);
			XASSERT(m_clMainViewport3D != null);
			// Puts the root group into the viewport, so later changes to the group show without
			// re-adding it.
			ModelVisual3D clModVis3D = new ModelVisual3D();
			clModVis3D.Content = m_clMainGroup;
			m_clMainViewport3D.Children.Add(clModVis3D);
		}


		#region Auto zoom
		protected bool _bElem3DToucheLeBord()
		{
			var clRotation = m_clGroupRotateTransformY.Rotation as AxisAngleRotation3D;
			var dOld = clRotation.Angle;
			// Samples rotation angles from 0 to below 90: in 5-degree steps (18 angles), or in
			// 30-degree steps (0, 30, 60) for more than 10 items. The original angle is restored
			// on both exits.
			double dPasPix = 5;
			if (nListeOccurrence() > 10)
			{
				dPasPix = 30;
			}
			for (double j = 0.0; j < 90; j = j + dPasPix)
			{
				clRotation.Angle = j;
				if (_bElem3DToucheLeBordAtAngleCourant())
				{
					clRotation.Angle = dOld;
					return true; // au bord, il faut arrêter le zoom au dernier
				}
			}
			clRotation.Angle = dOld;
			return false;
		}
		protected bool _bElem3DToucheLeBordAtAngleCourant()
		{
			// Probes the border pixels every 10 pixels along the top, bottom, left and right
			// edges. Any hit means an item reaches the edge of the control.
			int longueur = (int)this.ActualWidth - 1;
			int hauteur = (int)this.ActualHeight - 1;
			int nStep = 10;
			for (var ix = 0; ix < longueur; ix += nStep)
			{
				// recherche dans hauteur   1ère ligne
				if (nFindElementFromPosXY(new Point(ix, 0)) != -1)
				{
					return true;
				}
				// dernière ligne
				if (nFindElementFromPosXY(new Point(ix, hauteur)) != -1)
				{
					return true;
				}
			}
			for (int iy = 0; iy < hauteur; iy += nStep)
			{
				if (nFindElementFromPosXY(new Point(0, iy)) != -1)
				{
					return true;
				}
				if (nFindElementFromPosXY(new Point(longueur, iy)) != -1)
				{
					return true;
				}
			}
			return false;
		}

		// Le mieux est de simuler la sélection !
		protected void _SimuleSelectionPourAutoZoom(bool bSimuleZoom)
		{
			for (var i = 0; i < Items.Count; i++)
			{
				// Applied to every item before measuring and undone afterwards, so that the border
				// test is done in that state.
				CWDListBox3DItem clItem = Items[i] as CWDListBox3DItem;
				clItem.SimuleSelectionPourAutoZoom(bSimuleZoom); // plus besoin de get Selected

			}
		}
		protected void _AutoZoom()
		{
			// Searches for a zoom between 0.7 and 4.
			_AutoZoomEx(0.7, 4);
		}
		protected void _AutoZoomEx(double dMin, double dMax)
		{
			// Skipped until models and viewport exist, or when there are fewer than 2 items. A
			// forced zoom wins over the search.
			if (m_clMainGroup == null)
			{
				return;
			}
			if (m_clMainViewport3D == null)
			{
				return;
			}
			if (nListeOccurrence() < 2)
			{
				return; // bloque trop gros
			}
			if (m_dForceZoom > 0)
			{
				dZoom = m_dForceZoom;
				return;
			}
			_SimuleSelectionPourAutoZoom(true);
			double dMinUsed = dMin;
			double dStep = 0.1;
			dZoom = dMin; // commencement sûr !?
			// Grows the zoom by 0.1 until an item touches the border, then keeps the last value
			// that did not touch. For example, 0.7 and 0.8 are clear and 0.9 touches, which gives
			// 0.8. If 0.7 already touches, 0.7 is kept.
			while (!_bElem3DToucheLeBord())
			{
				dMinUsed = dZoom;
				dZoom = dZoom + dStep;
				if (dZoom > dMax)
				{
					// le meilleur zoom est le Max ?  erreur ? ou let pass !
					XASSERT(false, "Zoom au max");
					break;
				}
			}
			dZoom = dMinUsed;
			_SimuleSelectionPourAutoZoom(false);
		}
		#endregion 

		#region (re)Creation model 
		public void _InitModels()
		{
			// creation group
			if (m_clMainGroup == null)
			{
				m_clMainGroup = new Model3DGroup();
			}
			else
			{
				m_clMainGroup.Children.Clear();
			}
			Vector3D clAxeRot = _clGetAxeDeRotation();
			m_clGroupScaleTransform = new ScaleTransform3D(new Vector3D(m_dZoom, m_dZoom, m_dZoom));
			m_clGroupRotateTransformY = new RotateTransform3D(new AxisAngleRotation3D(clAxeRot, 0), new Point3D(0, 0, 0));
			Vector3D clAxeRot2 = _clGetAxeSecondaire();
			m_clGroupRotateTransformY2 = new RotateTransform3D(new AxisAngleRotation3D(clAxeRot2, m_dAngleObservateur), new Point3D(0, 0, 0));
			m_clGroupTranslateTransform = new TranslateTransform3D(new Vector3D(0, 0, 0));
			Transform3DCollection clCollection = new Transform3DCollection();
			// A Transform3DGroup applies its children in order: scale, turn around the carousel
			// axis, tilt toward the observer, then translate.
			clCollection.Add(m_clGroupScaleTransform);
			clCollection.Add(m_clGroupRotateTransformY);
			clCollection.Add(m_clGroupRotateTransformY2);
			clCollection.Add(m_clGroupTranslateTransform);
			Transform3DGroup myTranformGroup = new Transform3DGroup();
			myTranformGroup.Children = clCollection;
			m_clMainGroup.Transform = myTranformGroup;

			// sous group : LIGHTS
			m_clModelLights = new Model3DGroup();
			AmbientLight clAmbientLight = new AmbientLight(Colors.White);
			Vector3D clDirectionLight1 = new Vector3D(1, 1, -1);
			DirectionalLight clLight1 = new DirectionalLight(Colors.White, clDirectionLight1);
			// The lights get a cloned copy of the transform group, so animating the main rotation
			// does not move them.
			m_clModelLights.Transform = myTranformGroup.Clone();
			m_clModelLights.Children.Add(clAmbientLight);
			m_clModelLights.Children.Add(clLight1);
			m_clMainGroup.Children.Add(m_clModelLights);

			// sous group : ITEMS
			m_clModelItems = new Model3DGroup();
			m_clMainGroup.Children.Add(m_clModelItems);

		}
		protected void _Build3DItems()
		{
			Vector3D clAxeRot = _clGetAxeDeRotation();
			// Each item is 2×2 units and 0.04 thick.
			Vector3D clItemSize = new Vector3D(2.0, 2.0, 0.04); // size !
			if (bEstVide()) { return; }
			// Items are spaced evenly. With 4 items they sit at 0, 90, 180 and 270 degrees.
			double dAngleStep = 360.0 / Items.Count;
			double dAngleCourant = 0.0;
			for (var iIndex = 0; iIndex < Items.Count; iIndex++)
			{
				CWDListBox3DItem clItem = Items[iIndex] as CWDListBox3DItem;
				Vector3D clModTranslate = _clGetTranslationOffsetForCarouselAngle(dAngleCourant);
				// Angle est l'angle de conversion depuie le X 3D, pas depuis le Y !
				// Lesitems, au départ, 3D sur le plan X/Z
				clItem.SetToDefaultPosition(clItemSize, clModTranslate, clAxeRot, 90 - dAngleCourant); // 360-angle A l'envers lesitems
				m_clModelItems.Children.Add(clItem.clItemGroup);
				clItem.bInitTexture();
				dAngleCourant += dAngleStep;
			}
			// Initial back-to-front order before any animation tick runs.
			TrieObjet3DParDistance(); // sort au more distant au plus près, nécessaire du fait des transparences
		}
		protected Vector3D _clGetTranslationOffsetForCarouselAngle(double dAngle)
		{
			// plus proche de l'observateur : prévisualisation la plus grande
			double dAngleRadian = 2 * Math.PI * dAngle / 360;
			double xx = dGetRayon() * Math.Cos(dAngleRadian);
			double yy = dGetRayon() * Math.Sin(dAngleRadian);
			if (m_bModeMoulin)
			{
				return new Vector3D(xx, yy, 0);
			}
			if (m_bVertical)
			{
				// Vertical mode uses the YZ plane with Y negated.
				return new Vector3D(0, -xx, yy);
			}
			return new Vector3D(xx, 0, yy);
		}

		#endregion

		/// <summary>
		/// Finds the viewport from the tree
		/// </summary>
		/// <param name="clParent"></param>
		/// <returns></returns>
		protected FrameworkElement _clFindViewport3D(Visual clParent)
		{
			return CWDXamlUtil.clFindViewport3D(clParent);
		}
		#endregion

		#region Gestion "Buffer as image"
		public BitmapImage clGetImageFromWDBuffer(IntPtr pBuffer, long nSize)
		{
			return CWDXamlUtil.clGetImageFromWDBuffer(pBuffer, nSize);
		}
		public System.Windows.Media.Imaging.BitmapSource clGetImageSourceFromHBitmap(IntPtr hBitmap, int nLargeur, int nHauteur)
		{
			Int32Rect rcBinding = new Int32Rect(0, 0, nLargeur, nHauteur); //  Taille complète de l'image
			// Wraps the HBITMAP over its full width × height with no palette.
			BitmapSource bmImage = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, rcBinding, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()); // On utilise pas de palette
			return bmImage;
		}
		#endregion

		#region Debug
		// Utilisé en alternative de System.Diagnostic.Assert
		static void XASSERT(bool bCOndition)
		{
		}
		static void XASSERT(bool bCOndition, string sMessage)
		{
		}
		#endregion
	}
}
