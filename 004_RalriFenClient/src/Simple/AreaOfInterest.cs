using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace RalriFen.Client.Simple
{
	/// <summary>
	/// The details of a particular area of interest.
	/// </summary>
	[DebuggerDisplay("Id = {Id}, Name = {FullName}")]
	public sealed class AreaOfInterest
	{
		private readonly Connection connection;
		private Advanced.AreaDetails details;
		/// <summary>
		/// Cached parent, filled on first use of Parent and discarded whenever details are
		/// replaced.
		/// </summary>
		private AreaOfInterest parent;

		/// <summary>
		/// Initialises a new instance of the <see cref="AreaOfInterest"/> class given its associated connection and details.
		/// </summary>
		/// <param name="connection">The associated connection.</param>		
		/// <param name="details">The details.</param>
		internal AreaOfInterest(Connection connection, Advanced.AreaDetails details)
		{
			this.connection = connection;
			InitDetails(details);
		}

		/// <summary>
		/// Gets the ID of the area of interest.
		/// </summary>
		public AreaOfInterestId Id
		{
			get
			{
				return this.details.Id;
			}
		}

		/// <summary>
		/// Gets the parent area of interest.
		/// </summary>
		/// <remarks>
		/// <para>If called on the root node, returns <c>null</c>.</para>
		/// </remarks>
		/// <exception cref="InvalidAreaException">An area is referenced that does not exist.</exception>
		public AreaOfInterest Parent
		{
			get
			{
				// The lookup result is stored back into the parent field, so only the first call
				// reaches the server.
				return this.InternalGetArea(this.details.ParentId, ref this.parent);
			}
		}

		/// <summary>
		/// Gets the name of the area of interest.
		/// </summary>
		/// <remarks>
		/// <para>This does not include the hierarchical path to the area.</para>
		/// </remarks>
		public string Name
		{
			get
			{
				return this.details.Name;
			}
		}

		/// <summary>
		/// Gets the name of the area of interest, including the full hierarchical path to the area.
		/// </summary>
		/// <remarks>
		/// <para>If <see cref="AreaOfInterest.Id"/> is zero, this method returns an empty string.</para>
		/// </remarks>
		public string FullName
		{
			get
			{
				return this.details.FullName;
			}
		}

		/// <summary>
		/// Updates the object to reflect any changes that have occurred to the underlying server object since
		/// this object was last updated.
		/// </summary>
		/// <exception cref="InvalidOperationException">Not connected to a Server.</exception>
		/// <exception cref="InvalidAreaException">There is no area associated with</exception>
		public void Refresh()
		{
			if (connection.Server == null)
			{
				throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
			}
			// The server returns null when the area no longer exists.
			Advanced.AreaDetails details = connection.Server.LookupArea(this.Id);
			if (details == null)
			{
				throw new InvalidAreaException(string.Format(CultureInfo.CurrentUICulture, ExceptionMessages.InvalidArea_UnknownAreaId, this.Id), this.Id);
			}
			// Replacing the details also drops the cached parent, which may have changed on the
			// server.
			InitDetails(details);
		}

		/// <summary>
		/// Gets the specified child area of interest.
		/// </summary>
		/// <param name="areaName">The name of the area to lookup, it must be relative to this area.</param>
		/// <returns>The details of the specified area or <c>null</c> if no such area exists (case-insensitive).</returns>
		/// <exception cref="ArgumentNullException"><paramref name="areaName"/> is <c>null</c>.</exception>
		public AreaOfInterest GetChild(string areaName)
		{
			if (areaName == null)
			{
				throw new ArgumentNullException("areaName");
			}
			// Children of the root are looked up by the bare name. Otherwise the name is appended
			// to this area's path, e.g. "Plant.North" and "Pump" give "Plant.North.Pump".
			if (this.Id == AreaOfInterestId.Root)
			{
				return connection.GetArea(areaName);
			}
			return connection.GetArea(this.FullName + "." + areaName);
		}

		/// <summary>
		/// Gets all descendants of this area that are immediate children of this area and match the specified area name pattern.
		/// </summary>
		/// <param name="areaNamePattern">A string pattern to compare to the name of outstation servers (case-insensitive), or <c>null</c> if all outstation servers are required.</param>
		/// <returns>A list of area of interests, possibly empty.</returns>
		public AreaOfInterestCollection GetChildren(string areaNamePattern)
		{
			// The true flag limits the search to immediate children.
			return connection.InternalGetAreas(areaNamePattern, this.Id, true);
		}

		/// <summary>
		/// Returns a list of all of the descendants of the current area of interest.
		/// </summary>
		/// <returns>A list of all of the descendants of the current area of interest.</returns>
		public AreaOfInterestCollection GetDescendants()
		{
			// The false flag includes all descendants, not just immediate children.
			return connection.InternalGetAreas(String.Empty, this.Id, false);
		}

		/// <summary>
		/// Returns a list of all of the descendants of the current area of interest that match the specified pattern.
		/// </summary>
		/// <param name="areaNamePattern">A string pattern to compare to the name of areas (case-insensitive), or <c>null</c> if all areas are required.</param>
		/// <returns>A list of area of interest that match the pattern or an empty list if none match.</returns>
		public AreaOfInterestCollection GetDescendants(string areaNamePattern)
		{
			return connection.InternalGetAreas(areaNamePattern, this.Id, false);
		}

		/// <summary>
		/// Creates a new area object on the server and return to the client a reference to the new area object.
		/// </summary>
		/// <param name="areaName"><para>The name of the new outstation area to Create.</para>
		/// <list type="bullet">
		/// <item><term>It may contain dot-separated path</term></item>
		/// <item><term>The string must not exceed 32 Unicode characters</term></item>
		/// <item><term>It must contain only one occurrence of any of the following characters: <c>\</c> or <c>/</c></term></item>
		/// <item><term>It must be a valid file name</term></item>
		/// </list></param>
		/// <returns>A client-side object that represents the remote outstation object.</returns>
		/// <exception cref="ArgumentException"><para><paramref name="areaName"/> is invalid.</para></exception>
		/// <exception cref="OutstationNameAlreadyInUseException">A outstation server named <paramref name="areaName"/> already exists on this Client system.</exception>
		public AreaOfInterest CreateArea(string areaName)
		{
			// The new area is created under this area.
			return connection.CreateArea(this.Id, areaName);
		}

		/// <summary>
		/// Deletes this area object from the server configuration.
		/// </summary>
		/// <param name="forceDeletion"><c>true</c> to force deletion of all child areas; <c>false</c> to raise a <see cref="NonEmptyAreaException"/> if this area has any child areas.</param>
		/// <exception cref="NonEmptyAreaException"><paramref name="forceDeletion"/> is <c>false</c> and the area is not empty.</exception>
		public void Delete(bool forceDeletion)
		{
			connection.DeleteArea(this.details.Id, forceDeletion);
		}

		/// <summary>
		/// Renames the area of interest.
		/// </summary>
		/// <param name="areaName"><para>The new name of the area object.</para>
		/// <list type="bullet">
		/// <item><term>It may contain dot-separated path</term></item>
		/// <item><term>It must not exceed 32 Unicode characters</term></item>
		/// <item><term>It must contain only one occurrence of any of the following characters: <c>\</c> or <c>/</c></term></item>
		/// <item><term>It must be a valid file name</term></item>
		/// </list></param>
		/// <exception cref="ArgumentException">An invalid new name has been specified.</exception>
		/// <exception cref="OutstationNameAlreadyInUseException">A area named <paramref name="areaName"/> already exists.</exception>
		public void Rename(string areaName)
		{
			if (this.connection.Server == null)
			{
				throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
			}
			// The server returns the updated details, which replace the local ones. FullName
			// changes and the cached parent is cleared.
			this.InitDetails(this.connection.Server.RenameArea(this.details.Id, areaName));
		}

		/// <summary>
		/// Moves the area of interest to the specified parent area of interest.
		/// </summary>
		/// <param name="parent">The new parent.</param>
		/// <remarks>
		/// <para>The area of interest must not be the root; if it is an error occurs.</para>
		/// </remarks>
		/// <exception cref="ArgumentNullException"><paramref name="parent"/> is <c>null</c> and so the root would be desired; this is prohibited.</exception>
		public void MoveTo(AreaOfInterest parent)
		{
			// A null parent is rejected before the connection is checked.
			if (parent == null)
			{
				throw new ArgumentNullException("parent");
			}
			if (connection.Server == null)
			{
				throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
			}
			// The parent changes on the server, so the refreshed details also drop the cached
			// parent.
			this.InitDetails(connection.Server.MoveArea(details.Id, parent.Id));
		}

		/// <summary>
		/// Copies the area of interest to the specified new parent area and name.
		/// </summary>
		/// <param name="parent">The new parent.</param>
		/// <param name="areaName">The new name of the area object.
		/// <para>Can be null, in which case the original area name is used.</para>
		/// <list type="bullet">
		/// <item><term>It may contain dot-separated path</term></item>
		/// <item><term>It must not exceed 32 Unicode characters</term></item>
		/// <item><term>It must contain only one occurrence of any of the following characters: <c>\</c> or <c>/</c></term></item>
		/// <item><term>It must be a valid file name</term></item>
		/// </list></param>
		/// <returns>A client-side object that represents the remote area object.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="parent"/> is <c>null</c> and so the root would be desired; this is prohibited.</exception>
		/// <exception cref="ArgumentException">An invalid new name has been specified.</exception>
		/// <exception cref="OutstationNameAlreadyInUseException">An area named <paramref name="areaName"/> already exists.</exception>
		public AreaOfInterest CopyTo(AreaOfInterest parent, string areaName)
		{
			if (parent == null)
			{
				throw new ArgumentNullException("parent");
			}
			// This area is left unchanged; the returned object represents the copy.
			return connection.CopyArea(this.Id, parent.Id, areaName);
		}

		private void InitDetails(Advanced.AreaDetails details)
		{
			this.details = details;
			// Any change of details may change the parent, so the cached one is cleared.
			this.parent = null;
		}

		/// <summary>
		/// Gets an area given its Id.
		/// </summary>
		/// <remarks>
		/// <para>If the id does not refer to a valid area, an exception is raised.</para>
		/// </remarks>
		/// <exception cref="InvalidAreaException">There is no area associated with <paramref name="id"/>.</exception>
		private AreaOfInterest InternalGetArea(AreaOfInterestId id, ref AreaOfInterest area)
		{
			// A cached area is returned without checking the id again.
			if (area != null)
			{
				return area;
			}
			// A Null id means there is no parent. No server call is made and nothing is cached.
			if (id == AreaOfInterestId.Null)
			{
				return null;
			}
			// Stored through the ref, so the caller's cache field is filled even when the next
			// check throws.
			area = connection.GetArea(id);
			if (area == null)
			{
				// A non-null id that the server cannot resolve is an error, not a missing parent.
				throw new InvalidAreaException(string.Format(CultureInfo.CurrentUICulture, ExceptionMessages.InvalidArea_UnknownAreaId, id), id);
			}
			return area;
		}
	}

	/// <summary>
	/// Represents a collection of <see cref="AreaOfInterest"/> instances.
	/// </summary>
	public sealed class AreaOfInterestCollection : System.Collections.ObjectModel.ReadOnlyCollection<AreaOfInterest>
	{
		/// <summary>
		/// Initialises a new instance of the <see cref="AreaOfInterestCollection"/> class given a list to copy.
		/// </summary>
		/// <param name="list">The list to copy.</param>
		internal AreaOfInterestCollection(IList<AreaOfInterest> list)
			: base(list)
		{
		}
	}
}
