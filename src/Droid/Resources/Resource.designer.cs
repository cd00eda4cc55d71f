// Die Ressourcen-IDs der App, wie sie der Android-Build aus Resources/ erzeugt (aapt).

namespace MobileKasseReports.Droid
{
	public partial class Resource
	{
		public partial class Drawable
		{
			public const int trash_128 = 0x7f020000;
			public const int X3000 = 0x7f020001;
		}

		public partial class Layout
		{
			public const int Tabbar = 0x7f030000;
			public const int Toolbar = 0x7f030001;
		}

		public partial class Style
		{
			public const int MainTheme = 0x7f040000;
		}

		public partial class Xml
		{
			public const int file_paths = 0x7f050000;
		}
	}
}
