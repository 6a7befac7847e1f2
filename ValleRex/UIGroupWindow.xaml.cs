using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ValleRex
{
    /// <summary>
    /// Logique d'interaction pour UIGroupWindow.xaml
    /// </summary>
	public partial class UIGroupWindow : UIWindowBase
	{
		private Style _styleMember;
		private List<DrasarioWebSocket.GroupMember> _members = new List<DrasarioWebSocket.GroupMember>();
		private List<DrasarioWebSocket.GroupWindow> _window = new List<DrasarioWebSocket.GroupWindow>();

        public UIGroupWindow()
		{}

		/// <summary>
		/// Same order as the fight window: InitializeComponent first, then ApplyXaml.
		/// </summary>
		public override void OnInitialize()
		{
			InitializeComponent();

			ApplyXaml();
			
			_styleMember = (Style)FindResource("TextBlockMember");
		}

		public override void OnReady()
		{
			DrasarioWebSocket.DataReceived_GroupMembers += DrasarioWebSocket_DataReceived_GroupMembers;
			DrasarioWebSocket.DataReceived_GroupWindow += DrasarioWebSocket_DataReceived_GroupWindow;
		}

		/// <summary>
		/// Detaches the handlers added in OnReady, as the floating messages window does.
		/// </summary>
		protected override void UIWindowBase_Closing(object sender, CancelEventArgs e)
		{
			DrasarioWebSocket.DataReceived_GroupMembers -= DrasarioWebSocket_DataReceived_GroupMembers;
			DrasarioWebSocket.DataReceived_GroupWindow -= DrasarioWebSocket_DataReceived_GroupWindow;
			base.UIWindowBase_Closing(sender, e);
		}

		private void DrasarioWebSocket_DataReceived_GroupMembers(List<DrasarioWebSocket.GroupMember> members)
		{
			_members = members;
			Dispatcher.Invoke(ShowMembers);
		}

		private void DrasarioWebSocket_DataReceived_GroupWindow(List<DrasarioWebSocket.GroupWindow> window)
		{
			_window = window;
			Dispatcher.Invoke(ShowMembers);
		}

		/// <summary>
		/// One line per member: name, class and level, then the health, mana and endurance and the
		/// flags set of the group window entry whose index is the member's place in the list.
		/// </summary>
		private void ShowMembers()
		{
			StackPanelMembers.Children.Clear();
			for (int i = 0; i < _members.Count; i++)
			{
				var member = _members[i];
				var line = $"{member.Name}  {member.Cls}  {member.Level}";
				var state = _window.Find(w => w.Index == i);
				if (state != null)
				{
					line += $"  H {state.HealthPercent}%  M {state.ManaPercent}%  E {state.EndurancePercent}%";
					if (state.IsDead) line += "  dead";
					if (state.IsMezzed) line += "  mezzed";
					if (state.IsDiseased) line += "  diseased";
					if (state.IsDoT) line += "  DoT";
					if (state.IsLinkdead) line += "  linkdead";
					if (state.IsNearsighted) line += "  nearsighted";
					if (state.IsStunned) line += "  stunned";
				}
				StackPanelMembers.Children.Add(new TextBlock { Style = _styleMember, Text = line });
			}
		}
	}
}
