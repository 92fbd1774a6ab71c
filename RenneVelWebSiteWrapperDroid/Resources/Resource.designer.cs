// The Resource ids of the app's resources, as the Android build keeps them.
namespace RenneVel.Web.Site.Wrapper.Droid
{
    public partial class Resource
    {
        public partial class Id
        {
            public const int SwipeRefresh = 0x7f020000;
            public const int cancel_button = 0x7f020001;
            public const int push_token_text_view = 0x7f020002;
            public const int settings_area = 0x7f020003;
            public const int settings_button = 0x7f020004;
            public const int toolBar = 0x7f020005;
            public const int web_base_address_edit_text = 0x7f020006;
            public const int web_view = 0x7f020007;
        }

        public partial class Layout
        {
            public const int activity_main = 0x7f030000;
        }

        public partial class Mipmap
        {
            public const int icon = 0x7f040000;
        }

        public partial class String
        {
            public const int google_app_id = 0x7f050000;
        }

        public partial class Style
        {
            public const int AuctionAppTheme = 0x7f060000;
            public const int StartupTheme = 0x7f060001;
        }
    }
}
