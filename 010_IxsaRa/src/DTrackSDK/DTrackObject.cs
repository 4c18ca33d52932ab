namespace DTrackSDK {
	/// Represents a tracked object, e.g. bodies, flysticks, ...
	public abstract class DTrackObject
	{
		/// Identifier of object as assigned by the DTrack software.
		public int Id { get; }


		/// Quality (0..1) gives tracking quality (&lt; 0 -&gt; not successfully tracked).
		public float Quality { get; }


		/// Is object currently tracked?
		public bool IsTracked { get { return Quality >= 0f; } }


		// Constructor(s):
		// ---------------

		protected DTrackObject(int id, float quality)
		{
			this.Id = id;
			// Negative quality marks an untracked object; IsTracked is true from 0 upward.
			this.Quality = quality;
		}
	}

}
