/*
 * Shows a debug toolbar where the user can see the push device token and edit the web base address
 * held by AppWebService. The constructor looks up the views, wires the button handlers and gives
 * the push service a callback that writes the token into the text view. The settings button
 * toggles between two states: it opens the settings area filled with the current address, and on
 * the next click it saves the edited address back.
 */
using System;
using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using RenneVel.Web.Site.Wrapper.Services;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace RenneVel.Web.Site.Wrapper.Droid.Services
{
    public class AndroidDebugView
    {
        public AndroidDebugView(Activity activity, Typeface materialIcons, AppWebService appWebService, BasePushService pushService)
        {
            AppWebService = appWebService;
            Initialize(activity, materialIcons);

            // A null token is shown as empty text rather than leaving the previous text in place.
            pushService.SetShowDeviceToken(deviceToken => PushTokenTextView.Text = deviceToken ?? string.Empty);
        }

        private AppWebService AppWebService { get; }

        private Button CancelButton { get; set; }

        /// <summary>
        /// True while the settings area is open. It decides whether the next settings button click
        /// opens the area or saves.
        /// </summary>
        private bool IsEditingSettings { get; set; }

        private TextView PushTokenTextView { get; set; }

        private LinearLayout SettingsArea { get; set; }

        private Button SettingsButton { get; set; }

        private EditText WebBaseAddressEditText { get; set; }

        /// <summary>
        /// The activity's layout must already contain each of these views, because the property
        /// accesses that follow would throw on a missing one.
        /// </summary>
        private void Initialize(Activity activity, Typeface materialIcons)
        {
            var toolbar = activity.FindViewById<Toolbar>(Resource.Id.toolBar);
            toolbar.Visibility = ViewStates.Visible;

            PushTokenTextView = activity.FindViewById<TextView>(Resource.Id.push_token_text_view);
            WebBaseAddressEditText = activity.FindViewById<EditText>(Resource.Id.web_base_address_edit_text);
            SettingsArea = activity.FindViewById<LinearLayout>(Resource.Id.settings_area);
            CancelButton = activity.FindViewById<Button>(Resource.Id.cancel_button);
            CancelButton.Click += OnCancelButtonClicked;
            SettingsButton = activity.FindViewById<Button>(Resource.Id.settings_button);
            SettingsButton.Visibility = ViewStates.Visible;
            SettingsButton.Click += OnSettingsButtonClicked;
        }

        /// <summary>
        /// Closes the settings area and restores the button label. The edited address is not sent,
        /// so the edit is discarded.
        /// </summary>
        private void OnCancelButtonClicked(object sender, EventArgs e)
        {
            IsEditingSettings = false;
            SettingsButton.Text = "Debug Settings";
            CancelButton.Visibility = ViewStates.Gone;
            SettingsArea.Visibility = ViewStates.Gone;
        }

        private void OnSettingsButtonClicked(object sender, EventArgs e)
        {
            if (IsEditingSettings)
            {
                IsEditingSettings = false;
                SettingsButton.Text = "Debug Settings";
                CancelButton.Visibility = ViewStates.Gone;
                SettingsArea.Visibility = ViewStates.Gone;

                // The edited text is passed on unchanged.
                AppWebService.UpdateWebBaseAddress(WebBaseAddressEditText.Text);
            }
            else
            {
                IsEditingSettings = true;
                SettingsButton.Text = "Save Settings";
                CancelButton.Visibility = ViewStates.Visible;
                SettingsArea.Visibility = ViewStates.Visible;

                WebBaseAddressEditText.Text = AppWebService.WebBaseAddress;
            }
        }
    }
}
