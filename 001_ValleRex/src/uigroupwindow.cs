using System.Windows.Controls;

namespace ValleRex
{
    /// <summary>
    /// Logique d'interaction pour UIGroupWindow.xaml
    /// </summary>
	public partial class UIGroupWindow : UIWindowBase
	{
        public UIGroupWindow()
		{}

		/// <summary>
		/// Same order as the fight window: InitializeComponent first, then ApplyXaml.
		/// </summary>
		public override void OnInitialize()
		{
			InitializeComponent();

			ApplyXaml();
			
		}

		public override void OnReady()
		{}
	}
}
