/*
 * Builds a drop-down of checkable items whose caption sums up the current selection. Callers fill
 * it with AddItem and optionally AddSelectAllItem, which puts one select-all entry first; each add
 * rebinds the list and rebuilds the title. BuildTitle computes Title and copies it onto every
 * item, whose change notifications refresh bound views. SelectedKeys reports the choice, and
 * DropDownClosed passes on the inner combo box's close event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows;

namespace QUARENEX
{
    /// <summary>
    /// Lógica de interacción para MultiComboBox.xaml
    /// </summary>
    public partial class MultiComboBox : UserControl
    {

        public delegate void DropDownClosedEventHandler(MultiComboBox sender, EventArgs e);
        public event DropDownClosedEventHandler DropDownClosed;
        /// <summary>
        /// Backing list handed directly to ComboBox1.ItemsSource; AddSelectAllItem keeps at most
        /// one SelectAll entry in it.
        /// </summary>
        List<ItemData> items = new List<ItemData>();

        public MultiComboBox()
        {
            InitializeComponent();
            EmptyTitle = "[No items selected]";
        }

        public string EmptyTitle { get; set; }
        public string Title { get; private set; }
        /// <summary>
        /// A checked select-all item wins outright and replaces anything gathered so far. Otherwise
        /// checked titles are joined in list order: with A and C checked and B not, the title is
        /// "A, C". With nothing checked it falls back to EmptyTitle.
        /// </summary>
        private void BuildTitle()
        {
            string TempTitle = "";
            foreach (ItemData item in items)
            {
                if (item.SelectAll && item.Selected)
                {
                    TempTitle = item.Title;
                    break;
                }
                else if (item.Selected)
                {
                    if (TempTitle != "")
                    {
                        TempTitle += ", ";
                    }
                    TempTitle += item.Title;
                }
            }

            if (TempTitle == "")
            {
                TempTitle = EmptyTitle;
            }

            // Save title for itemsTile
            Title = TempTitle;

            // Update title for each item
            foreach (ItemData item in items)
            {
                item.FullSelectionTitle = TempTitle;
            }
        }

        private void AllCheckbocx_CheckedAndUnchecked(object sender, RoutedEventArgs e)
        {
            // Marking the routed event handled keeps it from bubbling further up the element tree.
            e.Handled = true;
            BuildTitle();
        }

        public void ClearItems()
        {
            items.Clear();
        }
        public void AddItem(string key, string title)
        {
            // New items start unchecked, with the key as ID and the select-all flag off.
            items.Add(new ItemData() { ID = key, Title = title, FullSelectionTitle = this.EmptyTitle, Selected = false, SelectAll = false });
            ComboBox1.ItemsSource = items;
            ComboBox1.SelectedIndex = 0; // dropdown not visibly working without this
            BuildTitle();
        }
        public void AddSelectAllItem(string title)
        {
            foreach (ItemData item in items)
            {
                if (item.SelectAll)
                {
                    // An existing select-all item is only renamed; returning here skips the rebind
                    // and BuildTitle.
                    item.Title = title;
                    // Select All item already exist, just update title
                    return;
                }
            }
            // The Select All item does not exist
            ItemData newItem = new ItemData() { ID = "", Title = title, FullSelectionTitle = title, Selected = true, SelectAll = true };
            // Both branches leave the new item at index 0, so BuildTitle meets it first; it starts
            // checked with an empty ID.
            if (items.Count == 0)
            {
                // No items exists, add 
                items.Add(newItem);
            }
            else
            {
                // First is the Select All item
                items.Insert(0, newItem);
            }
            ComboBox1.ItemsSource = items;
            ComboBox1.SelectedIndex = 0; // dropdown not visibly working without this
            BuildTitle();
        }
        /// <summary>
        /// Returns null when the select-all item is checked, meaning everything. Otherwise it
        /// returns the IDs of checked items in list order, so an empty array means nothing is
        /// checked.
        /// </summary>
        public string[] SelectedKeys
        {
            get
            {
                List<string> retList = new List<string>();

                foreach (ItemData item in items)
                {
                    if (item.SelectAll && item.Selected)
                    {
                        return null;
                    }
                    else if (item.Selected)
                    {
                        retList.Add(item.ID);
                    }
                }
                return retList.ToArray();
            }
        }

        /// <summary>
        /// Checks the first select-all item and rebuilds the title; other items keep their state,
        /// and nothing happens without a select-all item.
        /// </summary>
        public void SelectItemAll()
        {
            foreach (ItemData item in items)
            {
                if (item.SelectAll)
                {
                    item.Selected = true;
                    BuildTitle();
                    return;
                }
            }
        }

        private void ComboBox1_DropDownClosed(object sender, EventArgs e)
        {
            if (DropDownClosed != null)
            {
                DropDownClosed(this, e);
            }
        }

        /// <summary>
        /// Row model; only FullSelectionTitle and Selected raise PropertyChanged when set.
        /// </summary>
        class ItemData : INotifyPropertyChanged
        {
            string fullSelectionTitle;
            bool selected;

            public string ID { get; set; }
            public string FullSelectionTitle
            {
                get
                {
                    return fullSelectionTitle;
                }
                set
                {
                    fullSelectionTitle = value;
                    OnPropertyChanged("FullSelectionTitle");
                }
            }
            public string Title { get; set; }
            public bool SelectAll { get; set; }
            public bool Selected
            {
                get
                {
                    return selected;
                }
                set
                {
                    selected = value;
                    OnPropertyChanged("Selected");
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string name = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
