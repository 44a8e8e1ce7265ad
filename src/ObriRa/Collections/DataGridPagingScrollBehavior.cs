/*
 * Changes how a DataGrid's vertical scroll bar handles large-increment and large-decrement events
 * when the EnableVerticalPaging attached property is true on that grid. Turning the property on
 * wires the grid's private scroll bar, fetched by reflection, once the grid is loaded, and turning
 * it off unwires it. The scroll bar carries its grid in a private attached property, so one static
 * Scroll handler serves every grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System;
using System.Reflection;

namespace ObriRa.Collections
{
    public static class DataGridPagingScrollBehavior
    {
        public static readonly AttachedProperty<bool> EnableVerticalPagingProperty =
            AvaloniaProperty.RegisterAttached<DataGrid, bool>(
                "EnableVerticalPaging", typeof(DataGridPagingScrollBehavior), false);

        private static readonly AttachedProperty<DataGrid?> OwnerDataGridProperty =
            AvaloniaProperty.RegisterAttached<ScrollBar, DataGrid?>(
                "OwnerDataGrid", typeof(DataGridPagingScrollBehavior));

        /// <summary>
        /// Both are looked up once by name through reflection; if the field is not found Attach
        /// does nothing, and if the method is not found the grid call in OnScroll is skipped.
        /// </summary>
        private static readonly FieldInfo? _vScrollBarField;
        private static readonly MethodInfo? _verticalScrollMethod;

        static DataGridPagingScrollBehavior()
        {
            var dgType = typeof(DataGrid);
            _vScrollBarField = dgType.GetField("_vScrollBar",
                BindingFlags.Instance | BindingFlags.NonPublic);
            _verticalScrollMethod = dgType.GetMethod("VerticalScrollBar_Scroll",
                BindingFlags.Instance | BindingFlags.NonPublic);

            EnableVerticalPagingProperty.Changed.AddClassHandler<DataGrid>(OnEnabledChanged);
        }

        private static void OnEnabledChanged(DataGrid dataGrid, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool b && b)
            {
                // Removing before adding stops the handler from being subscribed twice when the
                // property is set to true repeatedly, and a grid whose Loaded has already happened
                // is attached at once.
                dataGrid.Loaded -= OnDataGridLoaded;
                dataGrid.Loaded += OnDataGridLoaded;
                if (dataGrid.IsLoaded) Attach(dataGrid);
            }
            else
            {
                dataGrid.Loaded -= OnDataGridLoaded;
                Detach(dataGrid);
            }
        }

        private static void OnDataGridLoaded(object? sender, System.EventArgs e)
        {
            if (sender is DataGrid dg) Attach(dg);
        }

        private static void Attach(DataGrid dataGrid)
        {
            var sb = _vScrollBarField?.GetValue(dataGrid) as ScrollBar;
            if (sb == null) return;

            sb.SetValue(OwnerDataGridProperty, dataGrid);
            sb.Scroll -= OnScroll;
            sb.Scroll += OnScroll;
        }

        private static void Detach(DataGrid dataGrid)
        {
            var sb = _vScrollBarField?.GetValue(dataGrid) as ScrollBar;
            if (sb == null) return;

            sb.Scroll -= OnScroll;
            sb.SetValue(OwnerDataGridProperty, null);
        }

        private static void OnScroll(object? sender, ScrollEventArgs e)
        {
            if (e.ScrollEventType != ScrollEventType.LargeIncrement &&
                e.ScrollEventType != ScrollEventType.LargeDecrement)
                return;

            var sb = sender as ScrollBar;
            if (sb == null) return;

            var dataGrid = sb.GetValue(OwnerDataGridProperty);
            if (dataGrid == null) return;

            var pageSize = sb.ViewportSize;
            if (pageSize <= 0) return;

            // The step is ViewportSize minus LargeChange: with ViewportSize 500 and LargeChange
            // 20, Value 1000 moves to 1480 before being clamped to Minimum..Maximum, and a step of
            // zero or less leaves the event alone.
            var largeChange = sb.ViewportSize - sb.LargeChange;
            if (largeChange <= 0) return;

            int delta = e.ScrollEventType == ScrollEventType.LargeIncrement ? 1 : -1;
            var newValue = Math.Max(sb.Minimum, Math.Min(sb.Maximum,
                sb.Value + (delta * largeChange)));

            // A move smaller than 0.000001, as when the bar is already at an end, causes no
            // update.
            if (Math.Abs(newValue - sb.Value) < 0.000001) return;

            sb.Value = newValue;
            // The grid's private scroll handler is invoked by reflection with a ThumbTrack event
            // carrying the new value, then the grid's arrange pass is invalidated.
            _verticalScrollMethod?.Invoke(dataGrid, new object[]
            {
                sb,
                new ScrollEventArgs(ScrollEventType.ThumbTrack, newValue)
            });
            dataGrid.InvalidateArrange();
        }
    }
}
