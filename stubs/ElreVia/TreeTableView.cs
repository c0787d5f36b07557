// Stand-in for the ElreVia controls library's tree table: a TreeView showing one line per model row,
// its columns' texts side by side, and the library's default model.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Controls.Controls
{
    /// <summary>
    /// A row of a tree table model.
    /// </summary>
    public interface ITreeTableNode
    {
        int ChildCount { get; }

        ITreeTableNode GetChild(int index);

        /// <summary>
        /// The value of a column: text, a date, an image or null.
        /// </summary>
        object GetValue(int columnIndex);
    }

    public class TreeTableModelEventArgs : EventArgs
    {
        public TreeTableModelEventArgs(ITreeTableNode parent, int index, ITreeTableNode node)
        {
            this.Parent = parent;
            this.Index = index;
            this.Node = node;
        }

        public ITreeTableNode Parent { get; private set; }

        public int Index { get; private set; }

        public ITreeTableNode Node { get; private set; }
    }

    public delegate void TreeTableModelEventHandler(object sender, TreeTableModelEventArgs e);

    public interface ITreeTableModel
    {
        int ColumnCount { get; }

        /// <summary>
        /// The hidden root whose children are the rows.
        /// </summary>
        ITreeTableNode Sentinel { get; }

        event EventHandler StructureChanged;

        event TreeTableModelEventHandler NodeChanged;
    }

    /// <summary>
    /// The library's default model: a list of rows under a hidden root.
    /// </summary>
    public class DefaultTreeTableModel : ITreeTableModel
    {
        private readonly SentinelNode _sentinel = new SentinelNode();

        public DefaultTreeTableModel(int columnCount)
        {
            this.ColumnCount = columnCount;
        }

        public event EventHandler StructureChanged;

        public event TreeTableModelEventHandler NodeChanged;

        public int ColumnCount { get; private set; }

        public ITreeTableNode Sentinel
        {
            get { return this._sentinel; }
        }

        public void AddRootNode(ITreeTableNode node)
        {
            this._sentinel.Children.Add(node);
            this.RaiseStructureChanged();
        }

        public void ClearRootNodes()
        {
            this._sentinel.Children.Clear();
            this.RaiseStructureChanged();
        }

        public void ReplaceRootNode(ITreeTableNode oldNode, ITreeTableNode newNode)
        {
            this._sentinel.Children[this._sentinel.Children.IndexOf(oldNode)] = newNode;
            this.RaiseStructureChanged();
        }

        /// <summary>
        /// Tells the views that the row e.Node has changed.
        /// </summary>
        public void RaiseChanged(TreeTableModelEventArgs e)
        {
            if (this.NodeChanged != null)
            {
                this.NodeChanged(this, e);
            }
        }

        private void RaiseStructureChanged()
        {
            if (this.StructureChanged != null)
            {
                this.StructureChanged(this, EventArgs.Empty);
            }
        }

        private class SentinelNode : ITreeTableNode
        {
            internal readonly List<ITreeTableNode> Children = new List<ITreeTableNode>();

            public int ChildCount
            {
                get { return this.Children.Count; }
            }

            public ITreeTableNode GetChild(int index)
            {
                return this.Children[index];
            }

            public object GetValue(int columnIndex)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The view's line of a model row.
    /// </summary>
    public class TreeTableViewNode : TreeNode
    {
        internal TreeTableViewNode(ITreeTableNode modelNode)
        {
            this.ModelNode = modelNode;
        }

        internal ITreeTableNode ModelNode { get; private set; }

        public bool Selected
        {
            get { return this.IsSelected; }
            set { this.TreeView.SelectedNode = value ? this : null; }
        }
    }

    public class TreeTableViewDragEventArgs : EventArgs
    {
        public TreeTableViewDragEventArgs(TreeTableViewNode node)
        {
            this.Node = node;
        }

        public TreeTableViewNode Node { get; private set; }
    }

    public delegate void TreeTableViewDragEventHandler(object sender, TreeTableViewDragEventArgs e);

    /// <summary>
    /// Shows a tree table model, rebuilt whenever its rows change.
    /// </summary>
    public class TreeTableView : TreeView
    {
        private ITreeTableModel _model;
        private bool _bRebuilding;
        private TreeTableViewNode _pressedNode;

        public event EventHandler SelectionChanged;

        public event TreeTableViewDragEventHandler NodeDrag;

        public bool KeepColumnWidthsAdjusted { get; set; }

        public bool MultiSelect { get; set; }

        public bool GridLines { get; set; }

        public bool OpenEditOnDblClk { get; set; }

        public ITreeTableModel Model
        {
            get
            {
                return this._model;
            }
            set
            {
                this._model = value;
                this._model.StructureChanged += delegate { this.Rebuild(); };
                this._model.NodeChanged += new TreeTableModelEventHandler(Model_NodeChanged);
                this.Rebuild();
            }
        }

        public IList<TreeTableViewNode> SelectedNodes
        {
            get
            {
                List<TreeTableViewNode> nodes = new List<TreeTableViewNode>();
                if (this.SelectedNode != null)
                {
                    nodes.Add((TreeTableViewNode)this.SelectedNode);
                }
                return nodes;
            }
        }

        /// <summary>
        /// Column widths in percent. The lines of this view have no columns to size.
        /// </summary>
        public void DistributeColumnWidths(int[] percentages)
        {
        }

        public ITreeTableNode GetModelNode(TreeTableViewNode node)
        {
            return node.ModelNode;
        }

        public TreeTableViewNode GetViewNode(ITreeTableNode modelNode)
        {
            return this.FindViewNode(this.Nodes, modelNode);
        }

        public new TreeTableViewNode GetNodeAt(int x, int y)
        {
            return base.GetNodeAt(x, y) as TreeTableViewNode;
        }

        protected override void OnAfterSelect(TreeViewEventArgs e)
        {
            base.OnAfterSelect(e);
            if (!this._bRebuilding)
            {
                this.RaiseSelectionChanged();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            this._pressedNode = this.GetNodeAt(e.X, e.Y);
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Mono names the line under the mouse when the drag starts; the dragged line is the one
        /// pressed.
        /// </summary>
        protected override void OnItemDrag(ItemDragEventArgs e)
        {
            base.OnItemDrag(e);
            if (this.NodeDrag != null)
            {
                this.NodeDrag(this, new TreeTableViewDragEventArgs(this._pressedNode));
            }
        }

        private void RaiseSelectionChanged()
        {
            if (this.SelectionChanged != null)
            {
                this.SelectionChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Builds all lines anew. A selection that is lost counts as a selection change.
        /// </summary>
        private void Rebuild()
        {
            bool bHadSelection = this.SelectedNode != null;
            this._bRebuilding = true;
            this.BeginUpdate();
            this.Nodes.Clear();
            this.AddViewNodes(this.Nodes, this._model.Sentinel);
            this.ExpandAll();
            this.EndUpdate();
            this._bRebuilding = false;
            if (bHadSelection)
            {
                this.RaiseSelectionChanged();
            }
        }

        private void AddViewNodes(TreeNodeCollection nodes, ITreeTableNode parent)
        {
            for (int i = 0; i < parent.ChildCount; ++i)
            {
                TreeTableViewNode node = new TreeTableViewNode(parent.GetChild(i));
                node.Text = this.GetLineText(node.ModelNode);
                nodes.Add(node);
                this.AddViewNodes(node.Nodes, node.ModelNode);
            }
        }

        private TreeTableViewNode FindViewNode(TreeNodeCollection nodes, ITreeTableNode modelNode)
        {
            foreach (TreeTableViewNode node in nodes)
            {
                TreeTableViewNode found = node.ModelNode == modelNode ? node : this.FindViewNode(node.Nodes, modelNode);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private string GetLineText(ITreeTableNode modelNode)
        {
            List<string> texts = new List<string>();
            for (int i = 0; i < this._model.ColumnCount; ++i)
            {
                object value = modelNode.GetValue(i);
                if (value != null && !(value is Image))
                {
                    texts.Add(value.ToString());
                }
            }
            return string.Join("  |  ", texts.ToArray());
        }

        private void Model_NodeChanged(object sender, TreeTableModelEventArgs e)
        {
            TreeTableViewNode node = e.Node == null ? null : this.GetViewNode(e.Node);
            if (node != null)
            {
                node.Text = this.GetLineText(e.Node);
            }
        }
    }
}
