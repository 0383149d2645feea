/*
 * Serializable holder for a list of VersionedFile entries, created empty.
 */
using System;
namespace PribeVex.Seed
{
	[Serializable]
	public class Version
	{

        public System.Collections.Generic.List<VersionedFile> Files;
		public Version()
		{
			this.Files = new System.Collections.Generic.List<VersionedFile>();
		}
	}
}
