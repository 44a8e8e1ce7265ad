/*
 * Scrolls an Avalonia DataGrid to a row by calling the grid's non-public ScrollSlotIntoView
 * through reflection. The method is looked up once, and the result is kept in static fields for
 * later calls.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Logging;
using Avalonia.Threading;

namespace ObriRa.Collections
{
    /// <summary>
    /// Provides extension methods for Avalonia DataGrid to scroll programmatically
    /// </summary>
    public static class DataGridExtensions
    {
        // Cache for reflection members to improve performance
        private static MethodInfo _scrollSlotIntoView;
        private static MethodInfo _scrollEventMethod;
        private static FieldInfo _vScrollBarField;
        private static bool _reflectionInitialized;

        // Initialize reflection members once
        private static void InitializeReflection()
        {
            // The lookup runs on the first call only. A failed lookup is still marked as done, so
            // it is not retried.
            if (_reflectionInitialized) return;

            var dataGridType = typeof(DataGrid);
            _vScrollBarField = dataGridType.GetField("_vScrollBar",
                BindingFlags.NonPublic | BindingFlags.Instance);
            _scrollEventMethod = dataGridType.GetMethod("VerticalScrollBar_Scroll",
                BindingFlags.NonPublic | BindingFlags.Instance);

            // DataGrid.ScrollSlotIntoView(int, int, bool, bool)
            var methods = dataGridType.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var method in methods)
            {
                // Keeps the first non-public overload with this name that takes four parameters.
                if (method.Name != "ScrollSlotIntoView") continue;

                var parameters = method.GetParameters();
                if (parameters.Length != 4) continue;

                _scrollSlotIntoView = method;
                break;
            }

            _reflectionInitialized = true;
        }

        /// <summary>
        /// Scrolls to a specific row index by row index
        /// </summary>
        public static void ScrollToRowIndex(this DataGrid dataGrid, long rowIndex)
        {
            InitializeReflection();

            // Negative indexes are ignored without any scroll.
            if (rowIndex < 0)
            {
                return;
            }
            // The null-conditional call does nothing if the lookup found no method. The cast to
            // int does not preserve row indexes above int.MaxValue.
            _scrollSlotIntoView?.Invoke(dataGrid, [0, (int)rowIndex, true, false]);
        }
    }
}
