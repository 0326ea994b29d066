using System.Text.RegularExpressions;

namespace MELSALIO.SCADA.OPC.DaServer
{
	/// <summary>
	/// Represents a specific universal naming convention (UNC) path to a
	/// particular rung of an OPC address space.
	/// </summary>
	internal class BrowsePosition
	{
		/// <summary>
		/// Gets the cluster portion of the path.
		/// </summary>
		public string ClusterString { get; private set; }
		
		/// <summary>
		/// Gets the equipment portion of the path.
		/// </summary>
		public string EquipmentString { get; private set; }

		/// <summary>
		/// Creates a browse position at the root of the tree.
		/// </summary>
		public BrowsePosition()
		{
			_browsePosition = Root;
			ClusterString = string.Empty;
			EquipmentString = string.Empty;
		}

		/// <summary>
		/// Creates a browse position from the given OPC UNC.
		/// </summary>
		/// <param name="browsePosition">The OPC UNC to parse.</param>
		public BrowsePosition(string browsePosition)
		{
			_browsePosition = browsePosition;
			Match matches = _regExpr.Match(browsePosition);
			// Every string matches because both groups may be empty, so a text with no dot gets an
			// empty equipment part. The trailing \s* is not anchored, so spaces before the dot
			// stay in the cluster group, and the Trim calls remove them.
			ClusterString = matches.Groups["cluster"].ToString().Trim();
			EquipmentString = matches.Groups["equipment"].ToString().Trim();
		}
		
		/// <summary>
		/// Get the string representation of this browse position.
		/// </summary>
		public override string ToString()
		{
			return _browsePosition;
		}

		/// <summary>
		/// Gets a hash code for this browse position.
		/// </summary>
		public override int GetHashCode()
		{
			// The hash is taken from the lower-cased text so that it agrees with Equals, which
			// also ignores case. Positions that differ only in letter case land in the same hash
			// bucket.
			return _browsePosition.ToLower().GetHashCode();
		}

		/// <summary>
		/// Determines if this object equals the given object.
		/// </summary>
		/// <param name="obj">The object to be compared.</param>
		public override bool Equals(object obj)
		{
			if (!(obj is BrowsePosition))
			{
				return false;
			}
			// Only the raw text is compared, not the parsed parts, so " A.B" and "A.B" count as
			// different.
			return ((BrowsePosition)obj)._browsePosition.ToLower() == _browsePosition.ToLower();
		}

		/// <summary>
		/// Gets the root position.
		/// </summary>
		public static string Root { get { return string.Empty; } }
		#region Implicit Conversions
		/// <summary>
		/// Implicit conversion to a string object.
		/// </summary>
		/// <param name="browsePosition">The browse position to be converted.</param>
		public static implicit operator string(BrowsePosition browsePosition)
		{
			return browsePosition._browsePosition;
		}

		/// <summary>
		/// Implicit conversion from a string object.
		/// </summary>
		/// <param name="browsePosition">The string to be converted.</param>
		public static implicit operator BrowsePosition(string browsePosition)
		{
			return new BrowsePosition(browsePosition);
		}
		#endregion
		#region Translations
		/// <summary>
		/// Uses == on the held string value, ignoring case.
		/// </summary>
		/// <param name="a">The left side of the comparison.</param>
		/// <param name="b">The right side of the comparison.</param>
		public static bool operator ==(BrowsePosition a, string b)
		{
			// The text is lower-cased with the current culture, so a null on either side throws
			// rather than returning false.
			return a._browsePosition.ToLower() == b.ToLower();
		}

		/// <summary>
		/// Uses != on the held string value, ignoring case.
		/// </summary>
		/// <param name="a">The left side of the comparison.</param>
		/// <param name="b">The right side of the comparison.</param>
		public static bool operator !=(BrowsePosition a, string b)
		{
			return a._browsePosition.ToLower() != b.ToLower();
		}
		#endregion
		#region Private Members
		/// <summary>
		/// The cluster part stops at the first dot, so "A.B.C" yields cluster "A" and equipment
		/// "B.C". Group names are read back by the constructor, so renaming them breaks parsing.
		/// </summary>
		private static readonly Regex _regExpr = new Regex(@"^\s*(?<cluster>[^\.]*)(\.(?<equipment>.+))?\s*");
		private string _browsePosition;
		#endregion

	}
}
