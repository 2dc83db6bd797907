/*
 * Saves and restores the active and selected items of an Infragistics XamDataTree and finds the
 * node that shows a given data item. Restoring and finding both walk every node recursively into a
 * dictionary keyed by node data, so nodes are matched through their data objects rather than as
 * node objects. The instance methods forward to the static ones with the wrapped tree.
 */
using System;
using System.Linq;
using DataStructure;
using Infragistics.Controls.Menus;
using UtilitiesLib;
using Disposer = UtilitiesLib.Disposer;

namespace UiSupporting.DataTree {
	public class DataTreeHelper {
		private readonly XamDataTree _dataTree;

		public DataTreeHelper(XamDataTree dataTree) {
			_dataTree = dataTree;
		}

		/// <summary>
		/// State is captured now and restored when the returned object is disposed; saved items are
		/// selected again, and existing selections are not cleared first.
		/// </summary>
		public static IDisposable SaveState(XamDataTree dataTree) {
			var activeDataItem = dataTree.ActiveDataItem;
			var selectedDataItems = GetDataItems(dataTree.SelectionSettings.SelectedNodes);

			return new Disposer(() => {
				if (activeDataItem != null) {
					dataTree.ActiveDataItem = activeDataItem;
				}
				SelectNodes(dataTree, selectedDataItems);
			});
		}

		public IDisposable SaveState() {
			return SaveState(_dataTree);
		}

		public static XamDataTreeNode FindTreeNode(XamDataTree dataTree, object dataItem) {
			var nodeDic = new System.Collections.Generic.Dictionary<object, XamDataTreeNode>();
			GetDataNode(dataTree.Nodes, nodeDic);
			// Gives null when no node carries the item.
			nodeDic.TryGetValue(dataItem, out var node);
			return node;
		}

		public XamDataTreeNode FindTreeNode(object dataItem) {
			return FindTreeNode(_dataTree, dataItem);
		}

		private static object[] GetDataItems(System.Collections.Generic.IEnumerable<XamDataTreeNode> selectedNodes) {
			if (selectedNodes == null) {
				// A null selection is stored as an empty array, so the restore step selects
				// nothing.
				return new object[0];
			}
			return selectedNodes.Select(node => node.Data).ToArray();
		}

		private static void SelectNodes(XamDataTree dataTree, object[] selectedDataItems) {
			var nodeDic = new System.Collections.Generic.Dictionary<object, XamDataTreeNode>();
			GetDataNode(dataTree.Nodes, nodeDic);

			foreach (var dataItem in selectedDataItems) {
				// Saved items whose node can no longer be found are skipped.
				if (dataItem != null && nodeDic.TryGetValue(dataItem, out var node)) {
					node.IsSelected = true;
				}
			}
		}

		private static void GetDataNode(System.Collections.Generic.IEnumerable<XamDataTreeNode> nodes,
				System.Collections.Generic.Dictionary<object, XamDataTreeNode> nodeDic) {
			foreach (var node in nodes) {
				// Assignment through the indexer means that when two nodes share the same data,
				// the node visited later replaces the earlier entry.
				nodeDic[node.Data] = node;
				GetDataNode(node.Nodes, nodeDic);
			}
		}
	}
}
