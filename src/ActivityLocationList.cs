using System;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

namespace CyclopsLoggerAndroid
{
    /// <summary>
    /// Orientation, screen size and keyboard changes are declared as handled, so rotating does not
    /// recreate the activity or rerun OnCreate.
    /// </summary>
    [Activity(Label = "ActivitySitesList", ScreenOrientation = ScreenOrientation.Sensor, ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.KeyboardHidden)]
    public class ActivityLocationList : Activity
    {
        RouteListAdapter _listAdapter;
        SwipeDetector swipeDetector;
        ObservableCollection<Route> routList;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            RequestWindowFeature(Android.Views.WindowFeatures.ActionBar);
            ActionBar.SetDisplayUseLogoEnabled(false);
            ActionBar.Title = Resources.GetString(CyclopsLoggerAndroid.Resource.String.actRouteTitle);
            ActionBar.SetBackgroundDrawable(Resources.GetDrawable(Resource.Drawable.ActionBarBack));
            SetContentView(Resource.Layout.RouteLayout);

            // routList refers to the same collection as StaticData.RoutesList, so removals here
            // change the shared list.
            routList = StaticData.RoutesList;

            _listAdapter = new RouteListAdapter(this);
            _listAdapter.RouteList = routList;

            ExpandableListView listView = (ExpandableListView)FindViewById(Resource.Id.expList);
            listView.SetAdapter(_listAdapter);


            // RunOnUiThread builds the dialog on the UI thread whichever thread raises the event.
            _listAdapter.OnUploadError += () =>
            {
                RunOnUiThread(() =>
                {
                    var alert = new AlertDialog.Builder(this);
                    alert.SetTitle(Resource.String.SessUploadErrTitle);
                    alert.SetIcon(Android.Resource.Drawable.IcDialogAlert);
                    alert.SetMessage(Resource.String.SessUploadErrMesg);
                    alert.SetPositiveButton(Resource.String.btnOK, (s, e) =>
                    {
                    });

                    alert.Show();
                });
            };

            _listAdapter.OnUploadComplete += () =>
            {
                RunOnUiThread(() =>
                {
                    _listAdapter.NotifyDataSetChanged();
                });
            };


            swipeDetector = new SwipeDetector(listView);
            listView.GroupClick += new EventHandler<ExpandableListView.GroupClickEventArgs>(HandleGroupClick);
            listView.ChildClick += new EventHandler<ExpandableListView.ChildClickEventArgs>(HandleChildClick);
            listView.SetOnTouchListener(swipeDetector);
            swipeDetector.GroupRemoved += new SwipeDetector.GroupRemovedEventArgs(HandleGroupRemoved);
            swipeDetector.ChildRemoved += new SwipeDetector.ChildRemovedEventArgs(HandleChildRemoved);

            // Route IDs are read off the UI thread, and the adapter is notified back on the UI
            // thread.
            Task.Run(() =>
            {
                StaticData.ActiveCyclops.ReadAllRouteID();
                for (int t = 0; t < StaticData.RoutesList.Count; t++)
                {
                    Android.Util.Log.Debug("CyclopsLogger", "Route ID " + t.ToString() + ": " + StaticData.RoutesList[t].UidString);
                }
                RunOnUiThread(() =>
                {
                    _listAdapter.NotifyDataSetChanged();
                });
            });
        }

        void HandleGroupClick(object sender, ExpandableListView.GroupClickEventArgs e)
        {
            // A group position equal to the route count is the row after the last route, which is
            // treated as the add entry.
            if (e.GroupPosition == _listAdapter.RouteList.Count)
            {// NEW Route add item
                Route newRoute = new Route();
                newRoute.RouteName =  Resources.GetString(Resource.String.actAddEntryRouteNameDefault);
                // Millisecond is only the millisecond part of the clock, 0 to 999; 12:00:03.417
                // gives 417.
                newRoute.ID = DateTime.Now.Millisecond;
                newRoute.CreateUidString();

                // The route is added before the dialog opens, so cancelling keeps it with the
                // default name.
                _listAdapter.RouteList.Add(newRoute);
                _listAdapter.NotifyDataSetChanged();
                e.Handled = true;

                EditText txtName = new EditText(this);
                txtName.Text = newRoute.RouteName;

                var alert = new AlertDialog.Builder(this);
                alert.SetTitle(Resource.String.actRouteEditTitle);
                alert.SetIcon(Resource.Drawable.ic_route);
                alert.SetMessage(Resource.String.actAddEntryDescription);
                alert.SetView(txtName);
                alert.SetPositiveButton(Resource.String.btnOK, (s, e1) =>
                {
                    newRoute.RouteName = txtName.Text;
                });

                alert.Show();
            }
            // A click is consumed only while a swipe is in progress, so a swipe does not also
            // expand or collapse the group.
            e.Handled = swipeDetector.SwipeDetected;
        }

        void HandleChildRemoved(int GroupPosition, int ChildPosition)
        {
            // Raised from the detector's background task, so the removal is marshalled to the UI
            // thread. Invalidating rebuilds every row because later positions shift.
            RunOnUiThread(() => {
                routList[GroupPosition].LocationList.RemoveAt(ChildPosition);
                _listAdapter.NotifyDataSetInvalidated();
            });
        }

        void HandleChildClick(object sender, ExpandableListView.ChildClickEventArgs e)
        {
            // A child position equal to the location count is the add entry after the last
            // location.
            if (e.ChildPosition == _listAdapter.RouteList[e.GroupPosition].LocationList.Count)
            {// NEW Location add item
                Location newLocation = new Location(Resources.GetString(Resource.String.actAddEntryNameDefault), 0, 0);
                _listAdapter.RouteList[e.GroupPosition].LocationList.Add(newLocation);
                _listAdapter.NotifyDataSetInvalidated();

                // Count - 1 is the index of the location just added.
                _listAdapter.ShowLocationEditDialog(e.GroupPosition, _listAdapter.RouteList[e.GroupPosition].LocationList.Count - 1);
            }
        }

        void HandleGroupRemoved(int GroupPosition)
        {
            RunOnUiThread(() =>
            {
                routList.RemoveAt(GroupPosition);
                _listAdapter.NotifyDataSetInvalidated();
            });
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            return true;
        }

        /// <summary>
        /// Drags a row to the right. Past 15% of the list width the row follows the finger and
        /// fades. Released past 40%, it is removed through GroupRemoved or ChildRemoved after the
        /// rows below slide up.
        /// </summary>
        public class SwipeDetector : Java.Lang.Object, Android.Views.View.IOnTouchListener
        {
            /// <summary>
            /// -1 means no position has been recorded yet.
            /// </summary>
            int listPosition = -1;

            int groupPosition = -1;
            int childPosition = -1;

            float posDownX = -1;

            /// <summary>
            /// Computed on first touch because the width is zero before layout. While it stays
            /// below 1 pixel it is recomputed on later touches. Width 1080 gives 162 and 432.
            /// </summary>
            float swipeThreshold = -1;
            float removeThreshold = -1;

            bool inSwipe = false;

            public bool SwipeDetected { get { return inSwipe; } }

            readonly ExpandableListView listView;

            View SwipeView = null;

            public event GroupRemovedEventArgs GroupRemoved;

            public event ChildRemovedEventArgs ChildRemoved;

            public SwipeDetector(ExpandableListView parentView)
            {
                listView = parentView; // list parent control
            }

            public bool OnTouch(View v, MotionEvent e)
            {
                // threashold to detect a swipe - 15%
                if (swipeThreshold < 1)
                { swipeThreshold = listView.Width * 0.15f; }

                // threshold to peform an delete - 40%
                if (removeThreshold < 1)
                { removeThreshold = listView.Width * 0.4f; }

                switch (e.Action)
                {
                    case MotionEventActions.Down: // down
                        inSwipe = false;
                        posDownX = e.GetX();
                        // Flat row position, converted below to a packed group/child pair. Child
                        // is -1 for a group row.
                        listPosition = listView.PointToPosition((int)posDownX, (int)e.GetY());

                        long p = listView.GetExpandableListPosition(listPosition);
                        groupPosition = ExpandableListView.GetPackedPositionGroup(p);
                        childPosition = ExpandableListView.GetPackedPositionChild(p);

                        // A row still pending removal is kept until the removal task clears it.
                        if (SwipeView == null)
                        {
                            if (childPosition == -1)
                                SwipeView = listView.FindViewWithTag(RouteListAdapter.GetTagForGroup(groupPosition));
                            else
                                SwipeView = listView.FindViewWithTag(RouteListAdapter.GetTagForChild(groupPosition, childPosition));

                            // Rows containing the group header marker view cannot be swiped.
                            if ((SwipeView != null) && (SwipeView.FindViewById(Resource.Id.TagIsGroupHeader) != null))
                            {
                                SwipeView = null;
                            }
                        }

                        break;

                    case MotionEventActions.Move: // move

                        if (SwipeView != null)
                        {
                            // A finger down at 100 and now at 300 gives 200, past the 162
                            // threshold for a 1080-wide list.
                            float deltaX = e.GetX() + v.TranslationX - posDownX;

                            // Once started, the row keeps following the finger even if it moves
                            // back under the threshold.
                            if ((deltaX > swipeThreshold) | (inSwipe))
                            { // have start swiping?
                                SwipeView.TranslationX = deltaX;
                                // Alpha reaches 0 at 1/1.2 of the width. At the 40% removal point
                                // it is 1 - 0.48 = 0.52.
                                float alphaVal = (float)(1.0 - ((deltaX * 1.2) / v.Width));
                                SwipeView.Alpha = alphaVal;
                                inSwipe = true;
                                // Stops a long press from firing while dragging.
                                SwipeView.CancelLongPress();
                            }
                        }

                        break;

                    case MotionEventActions.Up:// up
                    case MotionEventActions.Cancel:// cancel

                        if (inSwipe)
                        {

                            // Rows after the swiped one slide up by its height over 250 ms to
                            // close the gap.
                            if (((e.GetX() + v.TranslationX) - posDownX) > removeThreshold)
                            {
                                // delete
                                for (int i = listPosition + 1; i < listView.Count; i++)
                                {
                                    long packedPos = listView.GetExpandableListPosition(i);
                                    int group = ExpandableListView.GetPackedPositionGroup(packedPos);
                                    int child = ExpandableListView.GetPackedPositionChild(packedPos);

                                    View rowView = null;
                                    if (child == -1)
                                    {
                                        rowView = listView.FindViewWithTag(RouteListAdapter.GetTagForGroup(group));
                                    }
                                    else
                                    {
                                        rowView = listView.FindViewWithTag(RouteListAdapter.GetTagForChild(group, child));
                                    }

                                    // Only rows currently laid out have a tagged view, and the
                                    // others are skipped.
                                    if (rowView != null)
                                    {
                                        rowView.Animate().SetDuration(250);
                                        rowView.TranslationY = 0;
                                        rowView.Animate().TranslationY(-(SwipeView.Height));
                                        rowView.Animate().Start();
                                    }
                                }
                                // The 280 ms wait outlasts the 250 ms animation, so data is
                                // removed after the rows have moved. Handlers are called off the
                                // UI thread.
                                new Task(() =>
                                {
                                    Thread.Sleep(280);
                                    if (childPosition == -1)
                                    {
                                        if (GroupRemoved != null)
                                            GroupRemoved(groupPosition);
                                    }
                                    else
                                    {
                                        if (ChildRemoved != null)
                                            ChildRemoved(groupPosition, childPosition);
                                    }
                                    // Cleared so the next Down picks a new row.
                                    inSwipe = false;
                                    SwipeView = null;
                                }).Start();

                            }
                            else
                            {
                                if (SwipeView == null)
                                    return false;
                                SwipeView.TranslationX = 0;
                                SwipeView.Alpha = 1;
                                listView.Selected = false;
                                SwipeView.Selected = false;

                                SwipeView = null;
                            }
                            // The Up is passed on to the list. inSwipe stays true until the next
                            // Down or the removal task, and HandleGroupClick reads it through
                            // SwipeDetected.
                            return false;

                        }
                        else
                        {
                            // A tap without a swipe releases the row.
                            SwipeView = null;
                        }

                        break;
                    default:
                        return false;
                }

                // Down returns false so the list still handles taps and scrolling. A Move returns
                // true once swiping, keeping the list from scrolling.
                return inSwipe;
            }

            public delegate void GroupRemovedEventArgs(int GroupPosition);
            public delegate void ChildRemovedEventArgs(int GroupPosition, int ChildPosition);
        }
    }
}
