/*
 * Platform web view abstraction: AppWebService loads URLs with a finished callback, reloads, and
 * wires pull-to-refresh through it.
 */
using System;
using System.Threading.Tasks;

namespace RenneVel.Web.Site.Wrapper.Services
{
    public interface IWebViewClient
    {
        void Reload();

        void SetPullToRefresh(Func<Task> startRefresh, Action<bool> refreshFinished);

        void ShowUrl(string url, Action onShowUrlFinished);
    }
}
