/*
 * Keeps an observable tree of ResourceViewModel nodes and a cluster list in step with data pushed
 * by a ResourceTree, and exposes the selected node and the selected cluster for binding. The
 * constructor hooks the tree's change events, then calls its start methods for time checking,
 * clusters and user info; clusters come back through GetClustersCompleted. ResourceTreeChanged
 * merges each new hierarchy into the existing nodes by name, adding missing nodes before removing
 * vanished ones, and falls back to selecting the first root. Setting SelectedItem requests that
 * resource's states; state lists arriving in ResourceStateChanged are reconciled into the
 * resource, and any change triggers a current-state request answered in ResourceStateCompleted.
 * Changing the cluster empties the tree and switches the ResourceTree, and disposal only unhooks
 * the scheduling-disk-time handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows.Controls;
using System.Linq;
using JaldeMex.TimeSchedulerControls.Services;
using Telerik.Windows.Controls.ScheduleView;
using JaldeMex.TimeSchedulerControls.Views;
using System.Windows;
using Telerik.Windows.Controls;
using System.Windows.Media;

namespace JaldeMex.TimeSchedulerControls.ViewModels
{
    public class ResourceTreeViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Top level of the tree; at every level nodes are matched to incoming resources by Name,
        /// and only the first same-named sibling is ever matched.
        /// </summary>
        public ObservableCollection<ResourceViewModel> Root { get; protected set; }

        public ObservableCollection<string> Clusters { get; protected set; }

        private ResourceViewModel _selectedItem;
        public ResourceViewModel SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;

                    // Clearing the selection sends no request; only a non-null node asks the
                    // ResourceTree for its states, keyed by the resource's full name.
                    if (_selectedItem != null)
                    {
                        _resourceTree.GetStates(SelectedItem.Resource.GetResourceFullName());
                    }

                    RaisePropertyChanged("SelectedItem");
                }
            }
        }

        private int _height;
        public int Height
        {
            get { return _height; }
            set
            {
                if (_height != value)
                {
                    _height = value;
                    RaisePropertyChanged("Height");
                }
            }
        }

        public ScheduleTabViewModel ScheduleTabView { get; private set; }

        private string _selectedCluster;
        /// <summary>
        /// Assigning this only raises change notification; the actual switch happens when
        /// ClusterChangedCommand runs and reads this value.
        /// </summary>
        public string SelectedCluster
        {
            get
            {
                return _selectedCluster;
            }

            set
            {
                if (_selectedCluster != value)
                {
                    _selectedCluster = value;
                    RaisePropertyChanged("SelectedCluster");
                }
            }
        }

        /// <summary>
        /// ClusterChangedCommand ignores its event arguments and acts on SelectedCluster;
        /// RightClickCommand selects the tree item under the mouse.
        /// </summary>
        public ICommand ClusterChangedCommand { get; private set; }
        public ICommand RightClickCommand { get; private set; }

        private ResourceTree _resourceTree;
        private UITaskQueue _uiTaskQueue;

        public ResourceTreeViewModel(ResourceTree resourceTree, ScheduleTabViewModel scheduleTabViewModel)
        {
            if (resourceTree == null)
            {
                throw new ArgumentNullException("root");
            }
            _resourceTree = resourceTree;
            ClusterChangedCommand = new RelayCommand<SelectionChangedEventArgs>(ClusterChanged);
            RightClickCommand = new RelayCommand<MouseButtonEventArgs>(ResourceChanged);

            Root = new ObservableCollection<ResourceViewModel>();
            _uiTaskQueue = new UITaskQueue("UITaskQueue");
            ScheduleTabView = scheduleTabViewModel;
            // This subscription is the one Dispose removes.
            ScheduleTabView.SchedulingDiskTimeChanged += new SchedulingDiskTimeChangedEventHandler(SchedulingDiskTimeChanged);
            Clusters = new ObservableCollection<string>();
            // Handlers are attached before the start calls below, so any event those calls raise
            // already reaches this instance.
            _resourceTree.ResourceTreeChanged += new ResourceTree.ResourceTreeChangedEventHandler(ResourceTreeChanged);
            _resourceTree.ResourceStateChanged += new ResourceTree.ResourceStateChangedEventHandler(ResourceStateChanged);
            _resourceTree.StartRDBMemoryTimeAndSchedulingDiskTimeChecking();            
            _resourceTree.StartGetClusters(GetClustersCompleted);
            _resourceTree.StartGetUserInfo();
        }

        /// <summary>
        /// Adds before deleting so both passes compare against the same incoming list. Example:
        /// existing A{B}, incoming A{C}: the add pass creates C under A, the delete pass removes B
        /// and clears SelectedItem if B or anything under B was selected.
        /// </summary>
        public void ResourceTreeChanged(List<SchedulerResource> root)
        {
            UpdateAddedResources(root, Root, null);
            UpdateDeletedResources(root, Root);

            // Runs after both passes, so a selection cleared by a removal falls back to the first
            // root, which is also expanded.
            if ((SelectedItem == null) && (Root.Count > 0))
            {
                SelectedItem = Root.FirstOrDefault();
                SelectedItem.IsExpanded = true;
            }
        }

        /// <summary>
        /// Reconciles the bound collection in place instead of replacing it. Example: Clusters [a,
        /// b] and incoming [b, c] give [a, b, c] after adding, then [b, c] after removing; if a was
        /// selected it becomes null and then b.
        /// </summary>
        public void GetClustersCompleted(List<string> clusters)
        {
            foreach (var cluster in clusters)
            {
                var items = Clusters.Where(c => c == cluster);
                if (items.Count() == 0)
                {
                    Clusters.Add(cluster);
                }
            }
            // Iterates a snapshot because removing from the ObservableCollection while enumerating
            // it would throw.
            foreach (var c in Clusters.ToList())
            {
                var items = clusters.Where(cluster => cluster == c);
                if (items.Count() == 0)
                {
                    Clusters.Remove(c);
                }
            }
            if ((SelectedCluster != null) && (!Clusters.Contains(SelectedCluster)))
            {
                SelectedCluster = null;
            }
            if ((SelectedCluster == null) && (Clusters.Count > 0))
            {
                SelectedCluster = Clusters[0];
            }
        }

        /// <summary>
        /// The resource name are parent name plus '.' plus children name
        /// </summary>
        private ResourceViewModel GetResourceFromName(string resourceName)
        {
            // Walks one tree level per dot-separated segment: "A.B" finds root A, then its child
            // B. Returns null as soon as a segment has no match.
            ResourceViewModel resourceViewModel = null;
            string[] resources = resourceName.Split('.');

            IEnumerable<ResourceViewModel> root = Root;

            foreach (string part in resources)
            {
                resourceViewModel = root.FirstOrDefault(childItem => childItem.Name == part);

                if (resourceViewModel == null)
                {
                    // Stopping here leaves null, so a partial path never returns the last ancestor
                    // found.
                    break;
                }
                root = resourceViewModel.Children;
            }
            return resourceViewModel;
        }

        /// <summary>
        /// The list holds state names. Example: resource states [Idle, Run] and incoming [Run,
        /// Stop] add Stop, remove Idle, and trigger a current-state request.
        /// </summary>
        public void ResourceStateChanged(string resourceName, List<string> root)
        {
            ResourceViewModel selectedItem = GetResourceFromName(resourceName);

            if (selectedItem != null)
            {
                bool isNeedUpdate = false;

                // Switched off for both passes and restored at the end, before any state request
                // is sent.
                selectedItem.Resource.NotifyStatesChange = false;

                foreach (var state in root)
                {
                    var result = selectedItem.Resource.States.Where(s => s.Name == state);
                    if (result.Count() == 0)
                    {
                        selectedItem.Resource.AddState(new ResourceState(state));
                        isNeedUpdate = true;
                    }
                }

                // Removals are collected first and applied after the loop, since modifying States
                // while iterating it would break the enumeration.
                var states = new List<ResourceState>();
                foreach (var state in selectedItem.Resource.States)
                {
                    var result = root.Where(s => s == state.Name).Select(s => state);
                    if (result.Count() == 0)
                    {
                        states.Add(state);
                        isNeedUpdate = true;
                    }
                }

                foreach (var state in states)
                {
                    selectedItem.Resource.RemoveState(state);
                }

                selectedItem.Resource.NotifyStatesChange = true;

                // The current state is re-requested only when the set actually changed; the answer
                // is applied by ResourceStateCompleted.
                if (isNeedUpdate)
                {
                    _resourceTree.GetResourceState(resourceName, ResourceStateCompleted);
                }
            }
        }

        ~ResourceTreeViewModel()
        {
            // Dispose(false) runs the same unsubscribe as Dispose(true), because the disposing
            // flag is never consulted.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Set first so that any repeated Dispose call does nothing.
                _disposed = true;

                if (ScheduleTabView != null)
                {
                    // Removing with a new delegate instance works because delegate removal matches
                    // on target and method, not on the instance.
                    ScheduleTabView.SchedulingDiskTimeChanged -= new SchedulingDiskTimeChangedEventHandler(SchedulingDiskTimeChanged);
                }
            }
        }

        #region Private Methods

        private void ClusterChanged(SelectionChangedEventArgs args)
        {
            // The tree and selection are emptied before switching, so the name merge in
            // ResourceTreeChanged starts fresh instead of mixing nodes from two clusters.
            Root.Clear();
            SelectedItem = null;

            _resourceTree.SetCluster(SelectedCluster);
        }

        /// <summary>
        /// Climbs the visual tree from the clicked element to the nearest RadTreeViewItem and
        /// selects and focuses it, so a right-click selects an item like a left-click. If no such
        /// ancestor exists, nothing happens.
        /// </summary>
        private static void ResourceChanged(MouseButtonEventArgs args)
        {
            UIElement parent = VisualTreeHelper.GetParent(args.OriginalSource as UIElement) as UIElement;
            while (parent != null && (!(parent is RadTreeViewItem)))
            {
                parent = VisualTreeHelper.GetParent(parent) as UIElement;
            }

            RadTreeViewItem selectedItem = parent as RadTreeViewItem;
            if (selectedItem != null)
            {
                selectedItem.IsSelected = true;
                selectedItem.Focus();
            }
        }

        /// <summary>
        /// Depth-first search by reference equality through every level below root; a null
        /// collection counts as not found.
        /// </summary>
        private bool IsResourceExist(ObservableCollection<ResourceViewModel> root, ResourceViewModel resource)
        {
            if (root != null)
            {
                foreach (ResourceViewModel rootItem in root)
                {
                    if (rootItem == resource || IsResourceExist(rootItem.Children, resource))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void SchedulingDiskTimeChanged()
        {
            // Each root passes the notification on to its own subtree.
            foreach (ResourceViewModel rootItem in Root)
            {
                rootItem.SchedulingDiskTimeChanged();
            }
        }

        /// <summary>
        /// Reuses the first same-named node or creates one linked to parent, then recurses. A newly
        /// created node already builds its whole subtree in its constructor, so the recursion into
        /// it adds nothing; an existing node keeps its original SchedulerResource.
        /// </summary>
        private void UpdateAddedResources(List<SchedulerResource> root, ObservableCollection<ResourceViewModel> existing, ResourceViewModel parent)
        {
            foreach (SchedulerResource resource in root)
            {
                IEnumerable<ResourceViewModel> items = existing.Where(r => r.Name == resource.Name);
                ResourceViewModel target;

                if (items.Count() == 0)
                {
                    target = new ResourceViewModel(resource, _resourceTree, parent);
                    existing.Add(target);
                }
                else
                {
                    target = items.ElementAt(0);
                }

                UpdateAddedResources(resource.Children, target.Children, target);
            }
        }

        private void UpdateDeletedResources(List<SchedulerResource> root, ObservableCollection<ResourceViewModel> existing)
        {
            // Iterates backwards so a removal does not shift indexes not yet visited.
            for (int i = existing.Count() - 1; i >= 0; i--)
            {
                ResourceViewModel resourceViewModel = existing[i];
                IEnumerable<SchedulerResource> items = root.Where(r => resourceViewModel.Name == r.Name);

                if (items.Count() == 0)
                {
                    if (SelectedItem != null)
                    {
                        // IsParent is true when the node being removed is an ancestor of the
                        // selection, so removing a subtree also drops a selection inside it.
                        if (SelectedItem == resourceViewModel || SelectedItem.IsParent(resourceViewModel))
                        {
                            SelectedItem = null;
                        }
                    }

                    existing.Remove(resourceViewModel);
                }
                else
                {
                    var target = items.ElementAt(0);

                    UpdateDeletedResources(target.Children, resourceViewModel.Children);
                }
            }
        }

        private void ResourceStateCompleted(string resourceName, string state)
        {
            // The node is looked up again by name because the tree may have changed since the
            // request; an answer for a removed node is dropped.
            ResourceViewModel selectedNode = GetResourceFromName(resourceName);

            if (selectedNode != null)
            {
                selectedNode.CurrentState = state;
            }
        }

        #endregion
    }
}
