using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace GaltaVan.WpfControls
{
    /// <summary>
    /// Disposes what a view holds when it is thrown away.
    /// </summary>
    public static class DisposeHelpers
    {
        /// <summary>
        /// Walks the visual and logical trees under root and disposes, once each, every element
        /// and DataContext that is IDisposable; then clears root's DataContext.
        /// </summary>
        public static void DisposeVisualTree(DependencyObject root)
        {
            if (root == null)
                return;

            HashSet<object> seen = new HashSet<object>(ReferenceComparer.Instance);
            Stack<DependencyObject> pending = new Stack<DependencyObject>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                DependencyObject node = pending.Pop();
                if (!seen.Add(node))
                    continue;

                (node as IDisposable)?.Dispose();
                object dataContext = (node as FrameworkElement)?.DataContext ?? (node as FrameworkContentElement)?.DataContext;
                if (dataContext is IDisposable disposable && seen.Add(dataContext))
                    disposable.Dispose();

                if (node is Visual || node is Visual3D)
                {
                    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                        pending.Push(VisualTreeHelper.GetChild(node, i));
                }
                foreach (object child in LogicalTreeHelper.GetChildren(node))
                {
                    if (child is DependencyObject childObject)
                        pending.Push(childObject);
                }
            }

            if (root is FrameworkElement element)
                element.DataContext = null;
        }

        /// <summary>
        /// Compares by reference, so objects that override Equals are still told apart.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
