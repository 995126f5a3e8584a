/*
 * Feeds an Android expandable list in which each group is a route from RouteList and each child is
 * one of that route's locations. Each route also gets a trailing add-location child, and there is
 * a trailing add-route group while fewer than StaticData.MAX_ROUTES routes exist. Row edit buttons
 * open dialogs that write the entered values straight into RouteList and call NotifyDataSetChanged
 * to redraw. A group's send button lets the user pick a device route slot; a background task then
 * erases that slot, sets its route ID, uploads each location in order, and raises OnUploadComplete
 * or OnUploadError. RouteList must be assigned before the list first queries the adapter, because
 * every count and view reads it.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using Android.Util;

namespace CyclopsLoggerAndroid
{
    class RouteListAdapter:BaseExpandableListAdapter
    {
        /// <summary>
        /// Not set by the constructor. Group positions index this collection, and child positions
        /// index each route's LocationList.
        /// </summary>
        public ObservableCollection<Route> RouteList { get; set; }

        private readonly LayoutInflater _inflater;
        private readonly Context _context;
        /// <summary>
        /// Raised from the upload task's thread when any device step returns false, after the
        /// progress dialog has been hidden.
        /// </summary>
        public event Action OnUploadError;
        /// <summary>
        /// Raised from the upload task's thread only when erase, set-ID and every location upload
        /// have all succeeded.
        /// </summary>
        public event Action OnUploadComplete;

        /// <summary>
        /// Builds a dialog prefilled from location `location` of route `route`. Nothing is written
        /// until Save is pressed; Save overwrites that location's fields in place and redraws the
        /// list.
        /// </summary>
        public void ShowLocationEditDialog(int route,int location)
        {
          LayoutInflater inflater = (LayoutInflater)_context.GetSystemService(Context.LayoutInflaterService);
          // With no inflater service, no dialog is shown and nothing changes.
          if (inflater == null)
          {
              return;
          }
          View layout = inflater.Inflate(Resource.Layout.DialogLocationEdit, null);
          EditText txtName = layout.FindViewById<EditText>(Resource.Id.txtAddLocName);
          EditText txtEmis = layout.FindViewById<EditText>(Resource.Id.txtAddEmissivity);
          EditText txtWind = layout.FindViewById<EditText>(Resource.Id.txtWindComp);
          EditText txtNotes = layout.FindViewById<EditText>(Resource.Id.txtLocNotes);
          EditText txtTag = layout.FindViewById<EditText>(Resource.Id.txtAlphaTag);
          CheckBox cbWind = layout.FindViewById<CheckBox>(Resource.Id.cbWindcomp);
         
          txtName.Text = RouteList[route].LocationList[location].Name;
          // Emissivity is shown with two decimals and window compensation with three, so 0.95
          // shows as "0.95" and 1 as "1.000". Both the formatting and the TryParse calls on save
          // use the current culture, so the decimal separator round-trips.
          txtEmis.Text = RouteList[route].LocationList[location].Emissivity.ToString("F2");
          txtWind.Text = RouteList[route].LocationList[location].WindowCompensation.ToString("F3");
          cbWind.Checked = RouteList[route].LocationList[location].WindowCompEnabled;
          txtNotes.Text = RouteList[route].LocationList[location].Notes;
          // The notes field wraps instead of scrolling sideways, with at most five visible lines.
          txtNotes.SetHorizontallyScrolling(false);
          txtNotes.SetMaxLines(5);
          // The tag is trimmed only for display; the text is saved back exactly as typed.
          txtTag.Text = RouteList[route].LocationList[location].AlphaTag.Trim();

          AlertDialog.Builder builder = new AlertDialog.Builder(_context);
          builder.SetTitle(Resource.String.dlgtitLocEditor);
          builder.SetIcon(Resource.Drawable.location);
          builder.SetView(layout);
          builder.SetPositiveButton(Resource.String.dlgbtnSave, (s, e) =>
                                                                    {
                RouteList[route].LocationList[location].Name = txtName.Text;

                double emissivity = 0;
                // Unparseable text such as "" or "abc" stores 1, not the previous value. The 0
                // initialiser is always overwritten by TryParse.
                if (!double.TryParse(txtEmis.Text, out emissivity)) emissivity = 1;

                double windowCompensation = 0;
                // Same rule as emissivity: invalid input becomes 1.
                if (!double.TryParse(txtWind.Text, out windowCompensation)) windowCompensation = 1;

                RouteList[route].LocationList[location].Emissivity = emissivity;
                // Id is reset to the location's current index in LocationList on every save.
                RouteList[route].LocationList[location].Id = location;
                RouteList[route].LocationList[location].WindowCompensation = windowCompensation;
                RouteList[route].LocationList[location].WindowCompEnabled = cbWind.Checked;
                RouteList[route].LocationList[location].Notes = txtNotes.Text;
                RouteList[route].LocationList[location].AlphaTag = txtTag.Text;
                NotifyDataSetChanged();
                                                                    });

          builder.Show();
        }

        public RouteListAdapter(Context context)
        {
            _context = context;
            // The inflater is cached once and reused for every group and child row.
            _inflater = (LayoutInflater)_context.GetSystemService(Context.LayoutInflaterService);
        }

        /// <summary>
        /// Rows are built directly from RouteList in GetChildView and GetGroupView, so no item
        /// objects are returned.
        /// </summary>
        public override Java.Lang.Object GetChild(int groupPosition, int childPosition)
        {
            return null;
        }

        /// <summary>
        /// The child id is just its position; HasStableIds is false, so ids are not relied on
        /// across data changes.
        /// </summary>
        public override long GetChildId(int groupPosition, int childPosition)
        {
            return childPosition;
        }

        public override int GetChildrenCount(int groupPosition)
        {
            // The trailing add-route group has index RouteList.Count and no children.
            if (groupPosition == RouteList.Count) return 0;
            // One extra child is added for the add-location row. For example, 3 locations give 4
            // children: 0–2 are locations and 3 is the add row.
            return RouteList[groupPosition].LocationList.Count + 1;
        }


        /// <summary>
        /// Uses the same formula GetGroupView uses for its tag, so group 2 gives 4096.
        /// </summary>
        public static int GetTagForGroup(int GroupPosition)
        {
            return 2048*GroupPosition;
        }


        /// <summary>
        /// Child 0 of group 2 gives 4097. Group and child tags stay distinct only while child
        /// positions stay below 2047.
        /// </summary>
        public static int GetTagForChild(int GroupPosition, int ChildPosition)
        {
            return 2048 * GroupPosition + ChildPosition+1;
        }

        /// <summary>
        /// Recycled views may come from either the location layout or the add-location layout, so
        /// the code checks whether the tag label exists before reusing one.
        /// </summary>
        public override View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent)
        {            
            if(convertView==null)
            {
                if(!isLastChild)
                    convertView = _inflater.Inflate(Resource.Layout.RouteChildItem,parent,false);
                else
                    convertView = _inflater.Inflate(Resource.Layout.RouteChildItemNew,parent,false);
            }
            TextView phrase = convertView.FindViewById<TextView>(Resource.Id.lblChildItemTag);
            // The last child is always freshly inflated from the add-location layout, and any
            // recycled view is discarded.
            if (isLastChild)
                convertView = _inflater.Inflate(Resource.Layout.RouteChildItemNew, parent, false);
            else
            {
                // A missing tag label means the recycled view is an add-location row, so a
                // location row is inflated instead.
                if(phrase==null)
                {
                convertView = _inflater.Inflate(Resource.Layout.RouteChildItem,parent,false);
                phrase = convertView.FindViewById<TextView>(Resource.Id.lblChildItemTag);
                }
                TextView name = convertView.FindViewById<TextView>(Resource.Id.lblChildItemTitle);
                // childPosition is a valid index here because only the last child, whose index
                // equals LocationList.Count, takes the other branch.
                phrase.Text = RouteList[groupPosition].LocationList[childPosition].AlphaTag.Trim();
                name.Text = RouteList[groupPosition].LocationList[childPosition].Name;
                ImageButton btnEdit = convertView.FindViewById<ImageButton>(Resource.Id.btnEditRoute);
                
                // The button is made non-focusable so the row itself still receives the list's
                // click and expand handling.
                btnEdit.Focusable = false;
					// A new listener is attached on every bind, so it captures this row's current
					// group and child positions rather than those of the row it was recycled from.
					btnEdit.SetOnClickListener(new EditLocationClickListner(groupPosition, childPosition, _context, this));
            }
        		// Same value as GetTagForChild.
        		int tag =2048*groupPosition+childPosition+1;
            convertView.Tag =tag;
            // Translation and alpha are reset so a recycled view that was moved or faded is shown
            // in place and fully opaque.
            convertView.TranslationX = 0;
				convertView.TranslationY = 0;
				convertView.Alpha=1;
            return convertView;
        }


        /// <summary>
        /// Opens a rename dialog for the route at pos and saves the new name on the positive
        /// button.
        /// </summary>
        public class EditRouteClickListener : Java.Lang.Object, View.IOnClickListener
        {
            int pos;
            readonly Context _context;
            readonly RouteListAdapter _parent;

            public EditRouteClickListener(int Position, Context context, RouteListAdapter Parent)
            {
                pos = Position;
                _context = context;
                _parent = Parent;
            }

            public void OnClick(View v)
            {
                EditText txtName = new EditText(_context);
                
                txtName.Text = _parent.RouteList[pos].RouteName;

                AlertDialog.Builder builder = new AlertDialog.Builder(_context);
                builder.SetTitle(Resource.String.dlgtit_route_edt);
                builder.SetIcon(Resource.Drawable.transparent25px);
                builder.SetMessage(Resource.String.dlgMsg_rt_rn);
                builder.SetView(txtName);
                builder.SetPositiveButton(Resource.String.dlgbtnSave, (s, e) =>
                   {
                       _parent.RouteList[pos].RouteName = txtName.Text;
                       // ID is corrected to the route's current index only when it differs, and
                       // only then is CreateUidString called; a plain rename of a route whose ID
                       // already matches skips that call.
                       if (_parent.RouteList[pos].ID != pos)
                       {
                           _parent.RouteList[pos].ID = pos;
                           _parent.RouteList[pos].CreateUidString();
                       }
                       _parent.NotifyDataSetChanged();
                   });

                builder.Show();
            }
        }



        /// <summary>
        /// Handles one group's send button. _destRoute is set by SendRoute and read by SendTask,
        /// and progressDialog is shared between the UI handlers and the upload task.
        /// </summary>
        public class SendRouteClickListener : Java.Lang.Object, View.IOnClickListener
        {
            int pos;
            int _destRoute;
            readonly Context _context;
            readonly RouteListAdapter _parent;
            ProgressDialog progressDialog;


            public SendRouteClickListener(int Position, Context context, RouteListAdapter Parent)
            {
                pos = Position;
                _context = context;
                _parent = Parent;
            }


            public void OnClick(View v)
            {
                // Sending is refused with an explanatory dialog unless the active device is
                // connected and supports commands.
                if(StaticData.ActiveCyclops.ConnectionState!= CyclopsDevice.ConnectionStates.Connected || !StaticData.ActiveCyclops.SupportsCommands)
                {
                    NoSendDialog();
                    return;
                }
                LayoutInflater inflater = (LayoutInflater)_context.GetSystemService(Context.LayoutInflaterService);
                if (inflater==null)
                {
                    return;
                }
                // The icon is scaled to 64 px high with its aspect ratio kept. For example, a
                // 128×96 source gives a ratio of 1.333 and a width of 85 after truncation.
                Android.Graphics.Bitmap icon = ((BitmapDrawable)_context.Resources.GetDrawable(Resource.Drawable.cyclops64x64)).Bitmap;
                double ratio = ((double)(icon.Width) / (double)(icon.Height));
                int width = (int)(64 * ratio);
                icon = Android.Graphics.Bitmap.CreateScaledBitmap(icon, width, 64, false);

                View layout = inflater.Inflate(Resource.Layout.DialogRouteSend, null);
                AlertDialog.Builder builder = new AlertDialog.Builder(_context);
                builder.SetTitle(Resource.String.dlgtitSendRoute);
                builder.SetIcon(new BitmapDrawable(icon));
                builder.SetView(layout);
                builder.SetPositiveButton(Resource.String.dlgbtnclose,(s,e)=>{});
                AlertDialog dialog = builder.Create();

                // The layout holds nine slot rows tagged "rt1" to "rt9", with titles "rtt1" to
                // "rtt9". Slots above MaxStoredRoutes are hidden; for example, MaxStoredRoutes 5
                // hides rt6 to rt9.
                for (int i = 0; i < 9; i++)
                {
                    LinearLayout ll = (LinearLayout)layout.FindViewWithTag("rt" + (i + 1));
                    if (StaticData.ActiveCyclops.MaxStoredRoutes < i + 1)
                        ll.Visibility = ViewStates.Gone;
                    ll.Click += (s,e) =>
                    {
                        // The one-based slot number is read back from the clicked row's tag, so
                        // "rt4" gives 4. That number is passed unchanged to the device calls.
                        int val = int.Parse(((string)((LinearLayout)s).Tag).Replace("rt", ""));
                        dialog.Dismiss();
                        dialog.Dispose();
                        SendRoute(val);
                        
                    };
                    TextView txtview = (TextView)layout.FindViewWithTag("rtt" + (i + 1));
                    // Each title is the dlgRouteHead string followed by the one-based slot number.
                    txtview.Text = _context.Resources.GetString(Resource.String.dlgRouteHead) + (i + 1);
                }
   
                dialog.Show();
            }

           
            void NoSendDialog()
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(_context);
                builder.SetTitle(Resource.String.dlgtSendImpossible);
                builder.SetIcon( Resource.Drawable.sad64x64);
                builder.SetMessage(Resource.String.dlgmSendImpossible);
                builder.SetPositiveButton(Resource.String.dlgbtnclose, (s, e) => { });
                builder.Show();
            }

            /// <summary>
            /// Shows a horizontal progress bar whose maximum is the route's location count, and
            /// keeps it in progressDialog so SendTask and HideWaitDialog can reach it.
            /// </summary>
            void ShowWaitDialog()
            {
                ProgressDialog pg = new ProgressDialog(_context);
                pg.SetTitle(Resource.String.dlgtitSendRoute);
                pg.SetIcon( _context.Resources.GetDrawable(Resource.Drawable.sad64x64));
                pg.SetMessage(_context.Resources.GetString(Resource.String.message_please_wait));
                progressDialog = pg;
                progressDialog.Indeterminate = false;
                progressDialog.Max = _parent.RouteList[pos].LocationList.Count;
                progressDialog.SetProgressStyle(ProgressDialogStyle.Horizontal);
                pg.Show();
                // Not cancelable, so the back button cannot dismiss it during the upload.
                pg.SetCancelable(false);
            }

            void HideWaitDialog()
            {
                // The null check makes repeated calls harmless, because the field is cleared after
                // the first one.
                if (progressDialog != null)
                {
                    progressDialog.Dismiss();
                    progressDialog.Dispose();
                    progressDialog = null;
                }
            }

            void UploadError()
            {
                HideWaitDialog();
                if (_parent.OnUploadError!=null) _parent.OnUploadError();
            }

            /// <summary>
            /// Stores the slot for SendTask, shows the progress dialog, and starts the upload on a
            /// task; the method returns without waiting for the upload.
            /// </summary>
            void SendRoute(int destRoute)
            {
                _destRoute = destRoute;
                ShowWaitDialog();
                new Task(SendTask).Start();

            }

            /// <summary>
            /// Runs the device steps strictly in order: erase the slot, set its route ID to the
            /// route's UidString, upload every location, then call ReadRouteId. The first step that
            /// returns false hides the dialog, raises OnUploadError, and stops the sequence.
            /// </summary>
            void SendTask()
            {
                //Erase destination route
                
                if(!StaticData.ActiveCyclops.EraseRoute(_destRoute))
                {
                    UploadError();
                    return;
                }
                
                    //Set route ID
                if(!StaticData.ActiveCyclops.SetRouteID(_destRoute,_parent.RouteList[pos].UidString))
                {
                    UploadError();
                    return;
                }

                System.Threading.Thread.Sleep(200);
                progressDialog.Show();
                //Send all locations
                int strCount = _parent.RouteList[pos].LocationList.Count;
                for (int i = 0;  i < strCount; i++)
                {
                    // Progress is set before each send, so 3 locations show 1, 2 and 3 out of a
                    // maximum of 3.
                    progressDialog.Progress = i + 1;
                    // Each location's list index is used as its index within the device route.
                    if(!StaticData.ActiveCyclops.EnterRouteLocation(_destRoute,i,_parent.RouteList[pos].LocationList[i]))
                    {
                       UploadError();
                       return;
                    }
                }
                // The return value is not checked, so completion is reported whatever this call
                // returns.
                StaticData.ActiveCyclops.ReadRouteId(_destRoute);
                HideWaitDialog();
                if (_parent.OnUploadComplete!=null)
                {
                    _parent.OnUploadComplete();
                }

            }

        }

        /// <summary>
        /// Forwards a location row's edit click to the parent's ShowLocationEditDialog, using the
        /// positions captured when the row was bound.
        /// </summary>
        public class EditLocationClickListner : Java.Lang.Object, View.IOnClickListener
        {
            int pos;
            int groupPos;
            readonly Context _context;
            readonly RouteListAdapter _parent;

            public EditLocationClickListner(int Group,int Position, Context context, RouteListAdapter Parent)
            {
                pos = Position;
                _context = context;
                _parent = Parent;
                groupPos = Group;
            }

            public void OnClick(View v)
            {
                _parent.ShowLocationEditDialog(groupPos,pos);
            }

        }



        public override int GroupCount
        {
            get {
                int count = RouteList.Count;
                // The add-route group appears only below the limit. With a limit of 9, 9 routes
                // give 9 groups and 4 routes give 5.
                if (count >= StaticData.MAX_ROUTES) return count;
                return count + 1;
            }
        }

        public override View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent)
        {
            if (convertView == null)
            {
                convertView = _inflater.Inflate(Resource.Layout.RouteGroupItem, parent, false);
            }
            int tag = 2048 * groupPosition;
            // An index equal to RouteList.Count is the add-route row, which is always freshly
            // inflated and given its tag.
            if (groupPosition == RouteList.Count)
            {
                convertView = _inflater.Inflate(Resource.Layout.RouteGroupItemNew, parent, false);
                convertView.Tag = tag;
                return convertView;
            }

            TextView phrase = convertView.FindViewById<TextView>(Resource.Id.lblGroupItemTag);
            // A recycled add-route row lacks the tag label, so the route layout is inflated
            // instead.
            if (phrase==null)
            {
                convertView = _inflater.Inflate(Resource.Layout.RouteGroupItem, parent, false);
                phrase = convertView.FindViewById<TextView>(Resource.Id.lblGroupItemTag);
            }
            TextView name = convertView.FindViewById<TextView>(Resource.Id.lblGroupItemTitle);
            // Gives a one-based, three-digit number: group 0 shows "001" and group 11 shows "012".
            phrase.Text = (groupPosition + 1).ToString("000");
            name.Text = RouteList[groupPosition].RouteName;
            ImageView img = convertView.FindViewById<ImageView>(Resource.Id.imgIsInDevice);
            // The badge is cleared to a transparent image first, so a recycled view does not keep
            // another route's number.
            img.SetImageResource(Resource.Drawable.transparent25px);

            // Compares the route's UidString with each device slot's RouteID after trailing dots
            // are trimmed. The first match at slot i shows badge i+1; for example, "ABC.." in slot
            // 2 matches "ABC" and shows number3. A match beyond slot 8 leaves the transparent
            // image.
            for (int i=0;i<StaticData.ActiveCyclops.MaxStoredRoutes;i++)
            {
                if (RouteList[groupPosition].UidString == StaticData.ActiveCyclops.RouteID[i].TrimEnd('.'))
                {
                    switch(i)
                    {
                        case 0:
                            img.SetImageResource(Resource.Drawable.number1);
                            break;
                        case 1:
                            img.SetImageResource(Resource.Drawable.number2);
                            break;
                        case 2:
                            img.SetImageResource(Resource.Drawable.number3);
                            break;
                        case 3:
                            img.SetImageResource(Resource.Drawable.number4);
                            break;
                        case 4:
                            img.SetImageResource(Resource.Drawable.number5);
                            break;
                        case 5:
                            img.SetImageResource(Resource.Drawable.number6);
                            break;
                        case 6:
                            img.SetImageResource(Resource.Drawable.number7);
                            break;
                        case 7:
                            img.SetImageResource(Resource.Drawable.number8);
                            break;
                        case 8:
                            img.SetImageResource(Resource.Drawable.number9);
                            break;
                    }
                    break;
                }
            }

            ImageButton btnEdit = convertView.FindViewById<ImageButton>(Resource.Id.btnEditRoute);
            btnEdit.Focusable = false;
            // New listeners are attached on every bind so they capture this row's current group
            // position.
            btnEdit.SetOnClickListener(new EditRouteClickListener(groupPosition, _context, this));
            ImageButton btnSend = convertView.FindViewById<ImageButton>(Resource.Id.btnSendRoute);
            btnSend.Focusable = false;
            btnSend.SetOnClickListener(new SendRouteClickListener(groupPosition, _context, this));

            convertView.TranslationX = 0;
            convertView.TranslationY = 0;
            convertView.Alpha = 1;
            convertView.Tag = tag;

            return convertView;
        }

        public override bool IsChildSelectable(int groupPosition, int childPosition)
        {
            // Only the last child, the add-location row, is selectable; location rows are handled
            // through their edit buttons.
            return childPosition == RouteList[groupPosition].LocationList.Count;
        }

        public override Java.Lang.Object GetGroup(int groupPosition)
        {
            return null;
        }

        public override long GetGroupId(int groupPosition)
        {
            return groupPosition;
        }

        public override bool HasStableIds
        {
            get { return false; }
        }
    }
}
