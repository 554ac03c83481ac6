/*
 * Shows the cameras in three list boxes by device type and keeps their selection, drag start and
 * removal in step with the main window's camera layout. The three lists are held in _listArray, so
 * every bulk or search operation runs over all of them. ReloadPlacesList takes the places from
 * StreamsWrapper, sorts them by name, clears the lists and hands each place to InsertPlace.
 * Selecting an item expands it, selects it in the host layout and clears the selection in the
 * other two lists. A 3-second timer shows or hides the updates status banner from the
 * offline-installation setting and the updater's connection state.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Markup;
using DordaVio.StreamsWrapper;
using ConfigLib;
using melrilor20xx.Controls.Video_window;
using melrilor20xx.Updater;

namespace melrilor20xx.Controls
{
    /// <summary>
    /// Interaction logic for PakListControl.xaml
    /// </summary>
    public partial class PakListControl : UserControl
    {
        /// <summary>
        /// Order is PakList, IpPakList, RtspList; the searches below walk the lists in this order
        /// and stop at the first match.
        /// </summary>
        private readonly List<ListBox> _listArray;

        private readonly UpdaterCore _updaterCore = new UpdaterCore();

        /// <summary>
        /// True only while PakItemSelected is clearing the other lists, so that if the clearing
        /// raises the handler again, the nested call skips its own clearing pass.
        /// </summary>
        private bool _unfiredSelection;

        public PakListControl()
        {
            InitializeComponent();
            this._listArray = new List<ListBox>
            {
                PakList,
                IpPakList,
                RtspList
            };
            _listArray.ForEach(item =>
            {
                item.MouseMove += ItemOnMouseMove;
                // All three lists start with nothing selected.
                item.SelectedIndex = -1;
            });
            new DispatcherTimer(TimeSpan.FromMilliseconds(3000), DispatcherPriority.Normal, UpdateTimerCallback, Dispatcher.CurrentDispatcher).Start();
        }

        private void UpdateTimerCallback(object sender, EventArgs eventArgs)
        {
            // Until the updater is initialized, the banner keeps whatever visibility it already
            // has.
            if (!_updaterCore.IsUpdaterInitialized)
                return;

            CheckIsInstallationOffline();
        }
        
        private void CheckIsInstallationOffline()
        {
            // A missing setting counts as "no", and ToLower makes the check case-insensitive, so
            // "No" also counts as an online installation whose banner appears only while the
            // updater cannot connect.
            if (ConfigCorewrap._CfgGet("/Global/IsOfflineInstallation", "no").ToLower() == "no")
            {
                UpdatesStatus.Visibility = _updaterCore.IsUnableToConnect
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                return;
            }

            // In offline mode the banner stays hidden; once the updater connects again, the flag
            // is reset to "no" and the next tick takes the online branch.
            UpdatesStatus.Visibility = Visibility.Collapsed;
            if (!_updaterCore.IsUnableToConnect)
                ConfigCorewrap._CfgSet("/Global/IsOfflineInstallation", "no");
        }

        private void ItemOnMouseMove(object sender, MouseEventArgs mouseEventArgs)
        {
            //init drag-n-drop
            ListBoxItem item = ((ListBox)sender).SelectedItem as ListBoxItem;
            if ((item != null) && (mouseEventArgs.LeftButton == MouseButtonState.Pressed))
            {
                // A drag starts only when the pointer is over the selected item itself, not merely
                // when it moves inside the list with the button held.
                if (!item.IsMouseOver)
                    return;
                CamlistItem camItem = (CamlistItem) item.Content;
                // No drag while the item is being edited or while its camera is reported offline.
                if (!camItem.IsEditMode() && !StreamsWrapper.Instance().GetCameraDescriptionByFqdn(camItem.PlaceId).IsOffline)
                {
                    DataObject obj = new DataObject();
                    // The drop target receives only the place id as a string.
                    obj.SetData(DataFormats.StringFormat, camItem.PlaceId);
                    DragDrop.DoDragDrop(this, obj, DragDropEffects.Move | DragDropEffects.Copy);
                }
            }
        }

        public List<ListBoxItem> GetAllItems()
        {
            List<ListBoxItem> resultList = new List<ListBoxItem>();
            _listArray.ForEach(item =>
            {
                // OfType skips any entry that is not a ListBoxItem.
                resultList.AddRange(item.Items.OfType<ListBoxItem>());
            });
            return resultList;
        }

        public void UnselectAll()
        {
            _listArray.ForEach(item =>
            {
                item.UnselectAll();
            });
        }

        public void ClearAll()
        {
            _listArray.ForEach(item =>
            {
                item.Items.Clear();
            });
        }

        private void CamerasScrollViewerWheelPreview(object sender, MouseWheelEventArgs e)
        {
            //mouse scroll support
            ScrollViewer scv = (ScrollViewer)sender;
            // A positive Delta (wheel turned up) lowers the offset, which scrolls toward the top;
            // marking the event handled keeps the default handler from scrolling a second time.
            scv.ScrollToVerticalOffset(scv.VerticalOffset - e.Delta);
            e.Handled = true;
        }
        
        private void PlaceOfflineButtonClick(object sender, RoutedEventArgs e)
        {
            // Hides the banner from the next timer tick onward, until a successful updater
            // connection resets the flag.
            ConfigCorewrap._CfgSet("/Global/IsOfflineInstallation", "yes");
        }

        private void SelectListItem(ListBox list)
        {
            CamerasLayout cameraListLayout = MainWindow.Instance.HostLayout;
            var listSelectedItem = list.SelectedItem;
            foreach (ListBoxItem camItemX in list.Items.Cast<ListBoxItem>())
            {
                var x = camItemX.Content as CamlistItem;
                if (x != null)
                {
                    if (camItemX.Equals(listSelectedItem))
                    {
                        // NaN lets the selected item size itself to its content; every other item
                        // drops back to the 22-pixel row height that InsertPlace gives.
                        x.Height = Double.NaN;
                        cameraListLayout.SelectByPlaceId(x.PlaceId);
                    }
                    else
                    {
                        x.Height = 22;
                    }
                }
            }
        }

        private void PakItemSelected(object sender, RoutedEventArgs e)
        {
            SelectListItem((ListBox)sender);

            // Example: the user selects in IpPakList, PakList and RtspList get index -1, and any
            // handler calls that this raises see the flag set and clear nothing further.
            if (!_unfiredSelection)
            {
                _unfiredSelection = true;
                foreach (ListBox item in _listArray.Where(item => !item.Equals(sender)))
                {
                    item.SelectedIndex = -1;
                }
                _unfiredSelection = false;
            }
        }

        public void SelectByPlaceId(string placeId)
        {
            foreach (ListBox itemsControl in _listArray)
            {
                // The place is looked up by id in each list; the first list that holds it is the
                // one that gets the selection.
                CamlistItem camItemToSelect = itemsControl.Items.OfType<ListBoxItem>()
                    .Select(item => item.Content).OfType<CamlistItem>()
                    .FirstOrDefault(item => item.PlaceId == placeId);
                if (camItemToSelect != null)
                {
                    ListBoxItem selectedListItem = itemsControl.Items.OfType<ListBoxItem>()
                        .FirstOrDefault(item => Equals(item.Content, camItemToSelect));
                    // The item is scrolled into view before it is selected; if its wrapper is not
                    // found, the list's selection is set to null.
                    selectedListItem?.BringIntoView();
                    itemsControl.SelectedItem = selectedListItem;
                    return;
                }
            }
        }

        public bool IsAnySelected()
        {
            // True if any of the three lists has a selection.
            return _listArray.Any(list => list.SelectedItem != null);
        }

        public bool IsPlaceIdExists(string placeId)
        {
            return GetPlaceIdControl(placeId) != null;
        }

        /// <summary>
        /// Returns the first item with a matching id, in _listArray order, or null when no list
        /// holds it.
        /// </summary>
        public CamlistItem GetPlaceIdControl(string placeId)
        {
            foreach (ListBox ci in _listArray)
            {
                CamlistItem itemExisting = ci.Items.OfType<ListBoxItem>()
                    .Select(item1 => item1.Content).OfType<CamlistItem>()
                    .FirstOrDefault(item => item.PlaceId == placeId);

                if (itemExisting != null)
                    return itemExisting;
            }
            return null;
        }

        public void ReloadPlacesList()
        {
            var placesIdList = StreamsWrapper.Instance().EnumerateFqdn()
                .Select(placeId => new Tuple<string, string>(StreamsWrapper.Instance().GetCameraDescriptionByFqdn(placeId).GetName(false), placeId))
                .ToList();
            // Ordinal comparison is case-sensitive and orders by character code, so "Zeta" sorts
            // before "alpha".
            placesIdList.Sort((tuple, tuple1) => String.Compare(tuple.Item1, tuple1.Item1, StringComparison.Ordinal));

            // The lists are cleared only after the sorted list is built, then refilled in name
            // order, so each list comes out sorted.
            ClearAll();
            foreach (string placeId in placesIdList.Select(item => item.Item2))
            {
                InsertPlace(placeId);
            }
        }

        private void InsertPlace(string placeId)
        {
            // Every new item starts at the collapsed 22-pixel height, sized 50 pixels narrower
            // than PakList.
            CamlistItem item = new CamlistItem
            {
                Height = 22,
                PlaceId = placeId,
                OnCameraRemoved = OnCameraRemoved,
                Width = PakList.ActualWidth - 50,
            };
            ListBoxItem combo = new ListBoxItem
            {
                Content = item
            };
            // Ip devices go to the IP PAK list and Usb devices to the PAK list; every other device
            // type ends up in the RTSP list.
            if (item.PlaceType == CameraDescription.DeviceType.Ip)
                IpPakList.Items.Add(combo);
            else if (item.PlaceType == CameraDescription.DeviceType.Usb)
                PakList.Items.Add(combo);
            else
                RtspList.Items.Add(combo);
        }

        /// <summary>
        /// Removes the wrapper if it is found in RtspList, then frees every viewport on the host
        /// canvas that shows the same place id.
        /// </summary>
        private void OnCameraRemoved(CamlistItem sender)
        {
            ListBoxItem listSender =
                RtspList.Items.OfType<ListBoxItem>().FirstOrDefault(listItem => listItem.Content == sender);
            if (listSender != null)
                RtspList.Items.Remove(listSender);

            //remove added viewports
            foreach (CameraViewport cameraViewport in MainWindow.Instance.HostLayout.HostCanvas.Children.Cast<CameraViewport>().Where(cameraViewport => cameraViewport.PlaceId == sender.PlaceId))
            {
                // The viewport is deselected before it is released back to the layout.
                cameraViewport.Selected = false;
                MainWindow.Instance.HostLayout.ReleaseViewport(cameraViewport);
            }
        }
    }
}
