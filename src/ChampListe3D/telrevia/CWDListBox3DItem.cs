using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;

namespace telrevia
{
	/// <summary>
	/// Une image de la liste 3D (CChampListe3D) : son libellé, son image et son modèle 3D
	/// </summary>
	public class CWDListBox3DItem
	{
		/// <summary>
		/// A 4-unit-wide item is shown 4.8 wide when selected.
		/// </summary>
		private const double dECHELLE_SELECTION = 1.2; // l'élément sélectionné est un peu plus grand

		private CChampListe3D m_clListe;
		private BitmapSource m_clImage;
		private GeometryModel3D m_clModele;
		private ImageBrush m_clBrosse;
		/// <summary>
		/// A single instance kept in the transform group, so _MetAJourAspect resizes in place.
		/// </summary>
		private ScaleTransform3D m_clEchelle = new ScaleTransform3D();
		private double m_dOpacite;
		private bool m_bSelected = false;
		private bool m_bSimuleSelection = false;

		public string sLibelle { get; set; }
		public string sNomImageSrc { get; set; }
		public Model3DGroup clItemGroup;

		#region Les transformations à jouer
		public double m_dAngleY; // l'angle propre de l'élément sur l'anneau
		public RotateTransform3D m_clGroupRotate2; // rotation de l'élément face à l'observateur (_OnStepAnimation)
		#endregion

		public CWDListBox3DItem(CChampListe3D clListe)
		{
			m_clListe = clListe;
			// Copied once; later changes to the list's opacity need SetOpacite.
			m_dOpacite = clListe.dOpacite;
		}

		public bool bSelected
		{
			get { return m_bSelected; }
			set
			{
				m_bSelected = value;
				_MetAJourAspect();
			}
		}

		public void Init(IntPtr pBuffer, long nSize)
		{
			// A buffer takes precedence over the file name. With neither, m_clImage stays null and
			// bInitTexture returns false.
			if (pBuffer != IntPtr.Zero)
			{
				m_clImage = m_clListe.clGetImageFromWDBuffer(pBuffer, nSize);
			}
			else if (!string.IsNullOrEmpty(sNomImageSrc))
			{
				m_clImage = new BitmapImage(new Uri(sNomImageSrc, UriKind.Absolute));
			}
		}

		// (Re)construit le modèle : plat dans le plan X/Y, tourné de dAngle sur clAxe puis déplacé sur l'anneau
		public void SetToDefaultPosition(Vector3D clTaille, Vector3D clTranslation, Vector3D clAxe, double dAngle)
		{
			// Centred on the origin so scaling and rotations pivot on the item's centre. A 4 by 3
			// size gives corners at ±2, ±1.5.
			double dX = clTaille.X / 2;
			double dY = clTaille.Y / 2;
			MeshGeometry3D clMesh = new MeshGeometry3D();
			clMesh.Positions = new Point3DCollection(new Point3D[] { new Point3D(-dX, -dY, 0), new Point3D(dX, -dY, 0), new Point3D(dX, dY, 0), new Point3D(-dX, dY, 0) });
			// V is inverted so the top of the image lies on the +Y edge.
			clMesh.TextureCoordinates = new PointCollection(new Point[] { new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) });
			clMesh.TriangleIndices = new Int32Collection(new int[] { 0, 1, 2, 0, 2, 3 });
			m_clModele = new GeometryModel3D(clMesh, new DiffuseMaterial(Brushes.LightGray));
			// Also needed so the back of the plane is drawn.
			m_clModele.BackMaterial = m_clModele.Material;

			m_dAngleY = dAngle;
			m_clGroupRotate2 = new RotateTransform3D(new AxisAngleRotation3D(clAxe, 0));
			Transform3DGroup clTransformGroup = new Transform3DGroup();
			// Scale first so enlarging does not move the item; translation last to place it on the
			// ring.
			clTransformGroup.Children.Add(m_clEchelle);
			clTransformGroup.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(clAxe, dAngle)));
			clTransformGroup.Children.Add(m_clGroupRotate2);
			clTransformGroup.Children.Add(new TranslateTransform3D(clTranslation));

			clItemGroup = new Model3DGroup();
			clItemGroup.Children.Add(m_clModele);
			clItemGroup.Transform = clTransformGroup;
		}

		// Met l'image sur le modèle, visible des deux côtés
		public bool bInitTexture()
		{
			// SetToDefaultPosition must have run first, since m_clModele is set there.
			if (m_clImage == null)
			{
				return false;
			}
			m_clBrosse = new ImageBrush(m_clImage);
			m_clModele.Material = new DiffuseMaterial(m_clBrosse);
			m_clModele.BackMaterial = m_clModele.Material;
			_MetAJourAspect();
			return true;
		}

		public void SetOpacite(double dOpacite)
		{
			m_dOpacite = dOpacite;
			_MetAJourAspect();
		}

		// Pendant la recherche de l'auto zoom, tous les éléments ont l'aspect sélectionné
		public void SimuleSelectionPourAutoZoom(bool bSimuleZoom)
		{
			m_bSimuleSelection = bSimuleZoom;
			_MetAJourAspect();
		}

		// Sélectionné : opaque et plus grand ; sinon l'opacité des non sélectionnés de la liste
		private void _MetAJourAspect()
		{
			bool bAspectSelection = m_bSelected || m_bSimuleSelection;
			double dEchelle = bAspectSelection ? dECHELLE_SELECTION : 1.0;
			m_clEchelle.ScaleX = dEchelle;
			m_clEchelle.ScaleY = dEchelle;
			m_clEchelle.ScaleZ = dEchelle;
			if (m_clBrosse != null)
			{
				// The selected look is always fully opaque.
				m_clBrosse.Opacity = bAspectSelection ? 1.0 : m_dOpacite;
			}
		}
	}
}
