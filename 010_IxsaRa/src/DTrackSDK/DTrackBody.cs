using DTrackSDK.Interfaces;
using DTrackSDK.Util;

namespace DTrackSDK {

	/// Represents a 6dof body.
	public class DTrackBody : DTrackObject, IDTrackLocation, IDTrackRotation
	{
		/// Location of body.
		public float[] Loc { get; }

		/// Rotation matrix of body.
		public float[,] Rot { get; }

		/// <summary>
		/// Rotation (internally represented as quaternion).
		/// </summary>
		public float[] Quaternion { get { return Convert.Rot2Quat(Rot); } }


		// Constructor(s):
		// ---------------

		public DTrackBody(int id, float quality, float sx, float sy, float sz, float r0, float r1, float r2, float r3, float r4, float r5, float r6, float r7, float r8) : base(id, quality)
		{
			// Location components in order x, y, z.
			this.Loc = new float[3];
			this.Loc[0] = sx;
			this.Loc[1] = sy;
			this.Loc[2] = sz;

			// r0 to r8 fill the matrix column by column: r0 to r2 form column 0, r3 to r5 column
			// 1, r6 to r8 column 2.
			this.Rot = new float[3, 3];
			this.Rot[0, 0] = r0;
			this.Rot[1, 0] = r1;
			this.Rot[2, 0] = r2;
			this.Rot[0, 1] = r3;
			this.Rot[1, 1] = r4;
			this.Rot[2, 1] = r5;
			this.Rot[0, 2] = r6;
			this.Rot[1, 2] = r7;
			this.Rot[2, 2] = r8;
		}
	}

}
