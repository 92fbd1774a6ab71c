/*
 * Abstract dialog: a platform subclass assigns the static Create factory, callers set texts and
 * callbacks then call Show, and the subclass calls OnCanceled on dismissal to run CancelAction.
 */
using System;

namespace RenneVel.Web.Site.Wrapper
{
    public abstract class MessageBox
    {
        public static Func<MessageBox> Create { get; protected set; }

        public Action ButtonAction { get; set; }

        public Action CancelAction { get; set; }

        public string ButtonText { get; set; }

        public string Message { get; set; }

        public string Title { get; set; }

        public abstract void Close();

        protected void OnCanceled()
        {
            CancelAction?.Invoke();
        }

        public abstract void Show();
    }
}
