/*
 * Groups servers of one ServerType with a sort number for ordering groups.
 */
using System.Collections.Concurrent;
using GalmeZo.Common;
using GalmeZo.Output.JSON;

namespace GalmeZo.Environment.Common
{
	public class ServerGroup
	{
		public ServerType Type { get; set; }
		public int SortNr { get; set; }
		public JSONServer[] Servers { get; set; }
	}// class ServerGroup
}
