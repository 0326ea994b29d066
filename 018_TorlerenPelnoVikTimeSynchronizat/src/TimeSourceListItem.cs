/*
 * Builds a list view row for one time source, whose second column shows a localized enquiring
 * status while updates are enabled.
 */
using System;
using System.Windows.Forms;


namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
	/// <summary>
	/// ListItem for the configured time sources.
	/// </summary>
	class TimeSourceListItem : ListViewItem
	{
		public TimeSourceListItem(String text)
			: base(text)
		{
			this.Name = text;
				this.SubItems.Add(string.Empty);
		}

		public void EnableStatusUpdates(bool enabled)
		{
			// Index 1 is the empty subitem the constructor adds; disabling blanks it.
			this.SubItems[ 1 ].Text = enabled ? ConfigProgram.GetLocalizedString("Enquiring") + "..." : "";
		}
	}
}
