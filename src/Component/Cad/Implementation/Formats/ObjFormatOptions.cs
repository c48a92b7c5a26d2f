using Selmevex.Core.Framework.Preferences;
using System.ComponentModel;
using System.Linq;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	// Import options dislayed in the dialog
	public class ObjFormatOptions
	{
		#region IO Options File Format-Specific Parameters
		/// <summary>
		/// Connected vertices whose distance from one another (in millimeters) is less than or equal to the Merge
		/// Vertices parameter will be merged.  Note that this can lead to widely varying results and should be
		/// used with caution.  This parameter is typically used to reduce the number of vertices in a mesh, but 
		/// care should also be taken to ensure that an invalid mesh topology is not formed as a result of 
		/// applying this parameter.  Prior to applying this parameter, the importer will automatically apply
		/// extremely tiny merge tolerance in order to re-connect vertices that are separated due to duplication.
		/// </summary>
		public float weldVerticesThresholdInMm = 0;
		/// <summary>
		/// Faces or face fragments whose associated face towards one another by at least the break angle will be split 
		/// apart (a.k.a. sharp edges).  Faces or face fragments that face towards one another by less than the 
		/// break angle are considered to be sufficiently smooth and will remain together.   This option can be 
		/// unset by setting this value close to zero or equal to 180.0.
		/// </summary>
		public float faceBreakAngleInDegrees = 0;
		/// <summary>
		/// The Selmevex system builds geometric bodies in order to accelerate evaluation and provide advanced modeling and validity checking
		/// operations.  Major forms of evaluation that leverage bodies include spatial positioning and
		/// collision detection, distance measurement, and spatial queries (raytrace, pick, lasso, fence, etc...).
		/// Normally, the Selmevex system checks each mesh to see if calculating a body automatically produces a valid
		/// volume.  Upon encountering an invalid solid, the Body Healing option instructs the Selmevex system to make a
		/// second attempt to produce a valid body.  This results in significantly longer import and model update times
		/// and a smaller percentage of meshes that are assigned a body due to lower fault-tolerance of the model.
		/// </summary>
		public bool bodyHealingOption = false;
		/// <summary>
		/// Like the other flags here, this defaults to false, so a freshly created options object
		/// leaves it off. objFileUnitsToMeters below has no initializer and so starts at 0 until a
		/// caller sets it.
		/// </summary>
		public bool fillRemainingLoops = false;
		/// <summary>
		/// Some meshes will use color vertices to indicate faces.  Selmevex treats faces and vertices independantly
		/// and allows a mesh to have both colored faces and colored verticies.
		/// When this bool is true the Selmevex system will generate colored faces based on any vertex color input
		/// and assign No colors to the verticies 
		/// </summary>
		public bool generateFaceColors = false;
		/// <summary>
		/// Obj files do not define the scale of the vertices.  The file importer needs to know the scale to load the file
		/// The object will be scaled by the amount specified geometry values in the file by the amount defined here
		/// </summary>
		public float objFileUnitsToMeters;
		#endregion

	}
}
