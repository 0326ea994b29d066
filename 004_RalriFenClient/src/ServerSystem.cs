/*
 * Models a named server system with an enable flag and a fixed set of node slots, and serializes
 * it to and from XML as a System element. Readers are parsed into an XPath document and handed to
 * Load, and XML, XPath, format and cast errors are rethrown as InvalidOperationException.
 * ServerSystemCollection keys systems by Name and sets each member's owner field. Through that
 * field, renaming a system with the Name setter also updates the collection's key lookup.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;

namespace RalriFen.Client
{
	public sealed class ServerSystem
	{
		public ServerSystem(string name)
		{
			this.name = name;
		}

		public ServerSystem(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			try
			{
				XPathDocument xmldoc = new XPathDocument(reader);
				Load(xmldoc.CreateNavigator().SelectSingleNode("/System"));
			}
			catch (XmlException ex)
			{
				throw new InvalidOperationException(ExceptionMessages.InvalidOperation_SerializationError, ex);
			}
			catch (XPathException ex)
			{
				throw new InvalidOperationException(ExceptionMessages.InvalidOperation_SerializationError, ex);
			}
			catch (FormatException ex)
			{
				throw new InvalidOperationException(ExceptionMessages.InvalidOperation_SerializationError, ex);
			}
			catch (InvalidCastException ex)
			{
				throw new InvalidOperationException(ExceptionMessages.InvalidOperation_SerializationError, ex);
			}
		}

		internal ServerSystem()
		{
		}

		public string Name
		{
			get { return this.name; }
			set
			{
				// The collection is told first because GetKeyForItem still returns the old name
				// during the call, letting it find and replace the old key; if the new name is
				// already taken the call throws and the name stays unchanged.
				if (this.owner != null)
					this.owner.ChangeKey(this, value);
				this.name = value;
			}
		}

		public bool IsEnabled
		{
			get { return this.isEnabled; }
			set { this.isEnabled = value; }
		}

		public ServerNode[] Nodes
		{
			// Returns the internal array itself, so callers fill or clear the MaxNodes slots
			// directly; empty slots are null.
			get { return this.nodes; }
		}

		public void Save(XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement("System");
			// Namespace declarations are added only when not already in scope, so a System nested
			// inside the collection's Systems element, which declares both, does not repeat them.
			if (writer.LookupPrefix("http://www.w3.org/2001/XMLSchema") == null)
				writer.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
			if (writer.LookupPrefix("http://www.w3.org/2001/XMLSchema-instance") == null)
				writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
			writer.WriteElementString("Name", this.name);
			writer.WriteStartElement("IsEnabled");
			writer.WriteValue(this.isEnabled);
			writer.WriteEndElement();
			writer.WriteStartElement("Nodes");
			foreach (ServerNode node in this.nodes)
			{
				if (node != null)
					node.Save(writer);
				else
				{
					// An empty slot is written as a Node element with xsi:nil set to true, so Load
					// can restore the null in the same position.
					writer.WriteStartElement("Node");
					writer.WriteStartAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance");
					writer.WriteValue(true);
					writer.WriteEndAttribute();
					writer.WriteEndElement();
				}
			}
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		internal void Load(XPathNavigator navigator)
		{
			this.name = navigator.SelectSingleNode("Name").Value;
			XPathNavigator node = navigator.SelectSingleNode("IsEnabled");
			// A missing IsEnabled element defaults to true, matching the field initializer.
			this.isEnabled = (node != null) ? node.ValueAsBoolean : true;
			int index = 0;
			foreach (XPathNavigator node2 in navigator.Select("Nodes/Node"))
			{
				String nil = node2.GetAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance");
				// The nil attribute goes through Convert.ToBoolean, so only true/false text is
				// accepted; other text raises FormatException, which the public constructors wrap.
				if (String.IsNullOrEmpty(nil) || !Convert.ToBoolean(nil, CultureInfo.InvariantCulture))
				{
					this.nodes[index] = new ServerNode();
					this.nodes[index].Load(node2);
				}
				else
					this.nodes[index] = null;
				// Node elements past MaxNodes are ignored, and slots with no matching element keep
				// their prior value.
				if (++index == MaxNodes)
					break;
			}
		}

		public const int MaxNodes = 4;
		private String name;
		private readonly ServerNode[] nodes = new ServerNode[MaxNodes];
		private bool isEnabled = true;
		internal ServerSystemCollection owner;
	}

	public sealed class ServerSystemCollection : KeyedCollection<string, ServerSystem>
	{
		public ServerSystemCollection()
		{
		}

		public ServerSystemCollection(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			try
			{
				XPathDocument xmldoc = new XPathDocument(reader);
				foreach (XPathNavigator navigator in xmldoc.CreateNavigator().Select("/Systems/System"))
				{
					ServerSystem system = new ServerSystem();
					system.Load(navigator);
					// A duplicate Name makes Add throw ArgumentException, which is not one of the
					// caught types and so passes through unwrapped.
					this.Add(system);
				}
			}
			catch (XmlException ex)
			{
				throw new InvalidOperationException(ExceptionMessages.InvalidOperation_SerializationError, ex);
			}
			catch (XPathException ex)
			{
				throw new InvalidOperationException(ExceptionMessages.InvalidOperation_SerializationError, ex);
			}
			catch (FormatException ex)
			{
				throw new InvalidOperationException(ExceptionMessages.InvalidOperation_SerializationError, ex);
			}
			catch (InvalidCastException ex)
			{
				throw new InvalidOperationException(ExceptionMessages.InvalidOperation_SerializationError, ex);
			}
		}

		public void Save(XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement("Systems");
			writer.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
			writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
			foreach (ServerSystem system in this.Items)
			{
				system.Save(writer);
			}
			writer.WriteEndElement();
		}

		protected override string GetKeyForItem(ServerSystem item)
		{
			return item.Name;
		}

		internal void ChangeKey(ServerSystem item, string newKey)
		{
			this.ChangeItemKey(item, newKey);
		}

		protected override void InsertItem(int index, ServerSystem item)
		{
			// Owner is set only after the base insert succeeds, so an item rejected for a
			// duplicate key is not left pointing at this collection.
			base.InsertItem(index, item);
			if (item != null)
				item.owner = this;
		}

		protected override void SetItem(int index, ServerSystem item)
		{
			// The old item must be read before base.SetItem replaces it at this index.
			ServerSystem old = this.Items[index];
			base.SetItem(index, item);
			if (old != null)
				old.owner = null;
			if (item != null)
				item.owner = this;
		}

		protected override void RemoveItem(int index)
		{
			ServerSystem old = this.Items[index];
			base.RemoveItem(index);
			if (old != null)
				old.owner = null;
		}

		protected override void ClearItems()
		{
			// Owners are detached before the base clear, since Items is empty afterwards.
			foreach (ServerSystem system in this.Items)
			{
				if (system != null)
					system.owner = null;
			}
			base.ClearItems();
		}
	}
}
