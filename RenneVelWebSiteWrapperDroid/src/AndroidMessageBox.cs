/*
 * Implements the shared MessageBox on an AppCompat AlertDialog. Init installs a factory on the
 * base Create, so every box built afterwards uses that context. Show copies the message, title and
 * optional button into the builder, then shows the dialog on the UI thread through AndroidHelper,
 * which must be initialised first. A cancel from back or an outside tap reaches the base
 * OnCanceled through the listener, and Close dismisses the dialog and forgets it.
 */
using System;
using Android.Content;
using AndroidX.AppCompat.App;

namespace RenneVel.Web.Site.Wrapper.Droid
{
    public class AndroidMessageBox : MessageBox
    {
        private readonly AlertDialog.Builder _builder;
        private AlertDialog                  _messageBox;

        private AndroidMessageBox(Context context)
        {
            _builder = new AlertDialog.Builder(context);
        }

        public static void Init( Context context )
        {
            // Each call replaces the factory, so later boxes use the newest context.
            Create = () => new AndroidMessageBox(context);
        }

        public override void Close()
        {
            // A second call, or a call before the dialog appeared, finds null and does nothing.
            _messageBox?.Dismiss();
            _messageBox = null;
        }

        public override void Show()
        {
            if ( string.IsNullOrEmpty( Message ) ) throw new DratetoClientException("Message must be set");

            _builder.SetMessage(Message);
            if (!string.IsNullOrEmpty(Title))
            {
                _builder.SetTitle(Title);
            }

            if ( ButtonAction != null && !string.IsNullOrEmpty( ButtonText ) )
            {
                // The button is added only when both the action and the text are set.
                _builder.SetPositiveButton(ButtonText, (s, e) => ButtonAction.Invoke());
            }

            _builder.SetCancelable( true );
            AndroidHelper.RunOnUIThread( ShowMessage );
        }

        private void ShowMessage()
        {
            // This is assigned only when the UI thread runs it, so Close called earlier sees null.
            _messageBox = _builder.Show();
            _messageBox.SetOnCancelListener(new AndroidMessageBoxCancelListener(OnCanceled));
        }
    }

    class AndroidMessageBoxCancelListener : Java.Lang.Object, IDialogInterfaceOnCancelListener
    {
        private readonly Action _onCancel;

        internal AndroidMessageBoxCancelListener(Action onCancel)
        {
            _onCancel = onCancel;
        }

        public void OnCancel(IDialogInterface dialog)
        {
            _onCancel();
        }
    }
}
