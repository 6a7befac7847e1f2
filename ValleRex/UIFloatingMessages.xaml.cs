/*
 * Shows combat numbers and short texts received over the websocket as temporary TextBlocks in
 * three lanes. DirectionOut holds damage done, healing done and spells cast, DirectionIn holds
 * damage and healing received, and DirectionAll holds free text. The event handlers build a styled
 * TextBlock on the UI thread and pass it to AddToStack, which shows it at once only if its lane is
 * empty and otherwise queues it. TimerTick moves one queued block per lane into view on each tick
 * and removes blocks that have been shown for over 10 seconds. AddToStack and TimerTick share the
 * six lists under _lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ValleRex
{
    public partial class UIFloatingMessages : UIWindowBase
    {
        public override string UIName => "Floating Messages";
        public override string UIVersion => "1.0.2";
        public override string UIFilename => "ui_floatingmessages.xaml";
        public override bool UIClickThrough => true;

        /// <summary>
        /// Guards all six overlay lists, which both AddToStack and TimerTick change.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Scratch list for expired overlays, reused for each lane within one tick.
        /// </summary>
        private readonly List<Overlay> _remove = new List<Overlay>();
        /// <summary>
        /// Overlays currently shown in each lane, each carrying the time it became visible.
        /// </summary>
        private readonly List<Overlay> _overlaysOut = new List<Overlay>();
        private readonly List<Overlay> _overlaysIn = new List<Overlay>();
        private readonly List<Overlay> _overlaysAll = new List<Overlay>();
        /// <summary>
        /// Overlays waiting to be shown, oldest first. Each queue holds at most StackMaxSize
        /// entries.
        /// </summary>
        private readonly List<Overlay> _overlaysOutStack = new List<Overlay>();
        private readonly List<Overlay> _overlaysInStack = new List<Overlay>();
        private readonly List<Overlay> _overlaysAllStack = new List<Overlay>();

        public UIFloatingMessages() { }

        public override void OnInitialize()
        {
            InitializeComponent();
            ApplyXaml();

            // The ten styles come from the window's XAML resources. FindResource throws if a key
            // is missing, so every name must exist there.
            StyleDamageDone = (Style)FindResource("TextBlockDamageDone");
            StyleDamageDoneCritic = (Style)FindResource("TextBlockDamageDoneCritic");
            StyleDamageReceived = (Style)FindResource("TextBlockDamageReceived");
            StyleHealingDone = (Style)FindResource("TextBlockHealingDone");
            StyleHealingDoneCritic = (Style)FindResource("TextBlockHealingDoneCritic");
            StyleHealingReceived = (Style)FindResource("TextBlockHealingReceived");
            StyleSpellCastedDamage = (Style)FindResource("TextBlockSpellCastedDamage");
            StyleSpellCastedDamageCritic = (Style)FindResource("TextBlockSpellCastedDamageCritic");
            StyleSpellCastedResisted = (Style)FindResource("TextBlockSpellCastedResisted");
            StyleText0 = (Style)FindResource("TextBlockText0");
        }

        public override void OnReady()
        {
            // Subscribes to the websocket events. They are detached again in UIWindowBase_Closing.
            DrasarioWebSocket.DataReceived_FloatingMessage += DrasarioWebSocket_DataReceived_FloatingMessage;
            DrasarioWebSocket.DataReceived_FloatingText += DrasarioWebSocket_DataReceived_FloatingText;
        }

        protected override void UIWindowBase_Closing(object sender, CancelEventArgs e)
        {
            // Detaching before the base close handler stops these events from reaching the window
            // while it closes.
            DrasarioWebSocket.DataReceived_FloatingMessage -= DrasarioWebSocket_DataReceived_FloatingMessage;
            DrasarioWebSocket.DataReceived_FloatingText -= DrasarioWebSocket_DataReceived_FloatingText;
            base.UIWindowBase_Closing(sender, e);
        }

        /// <summary>
        /// Turns one combat event into a styled TextBlock. The type byte picks the lane and style
        /// family, flag is read as an AttackResult, and damage plus critical gives the shown
        /// number. Results the inner switches do not name leave the text empty, so nothing is
        /// shown, and type values without a case, Text included, are ignored.
        /// </summary>
        private void DrasarioWebSocket_DataReceived_FloatingMessage(byte type, byte flag, ushort damage, ushort critical, byte dmg_type)
        {
            // WPF elements must be created and attached on the window's UI thread. Invoke runs the
            // lambda there and blocks the caller until it finishes.
            Dispatcher.Invoke(() =>
            {
                var txt = new TextBlock();
                var att_result = (AttackResult)flag;
                var msg_type = (FloatingMessageType)type;
                switch (msg_type)
                {
                    // SPELL CASTED
                    case FloatingMessageType.SpellCasted:
                        // A plain or styled hit shows the total. For example, damage 120 and
                        // critical 30 show "150" in the critical style. The ushort sum is computed
                        // as int, so it cannot wrap.
                        if (flag == (int)AttackResult.HitUnstyled || flag == (int)AttackResult.HitStyle)
                        {
                            var dmg = damage + critical;
                            txt.Text = dmg.ToString();
                            if (critical > 0)
                                txt.Style = StyleSpellCastedDamageCritic;
                            else
                                txt.Style = StyleSpellCastedDamage;
                        }
                        else
                        {
                            // For spells a Missed result is shown as "resisted". Any other unnamed
                            // result leaves Text empty.
                            switch (att_result)
                            {
                                case AttackResult.Missed: txt.Text = $"resisted"; break;
                                case AttackResult.Hidden: txt.Text = $"hidden"; break;
                                case AttackResult.NotInView: txt.Text = $"not in view"; break;
                                case AttackResult.Immune: txt.Text = $"immune"; break;
                            }
                            // The resisted style is set even when Text stays empty, but the block
                            // is then dropped by the check below.
                            txt.Style = StyleSpellCastedResisted;
                        }
                        if (!string.IsNullOrEmpty(txt.Text))
                        {
                            AddToStack(txt, msg_type);
                        }
                        break;

                    case FloatingMessageType.DamageDone:
                        // The base style is set first and replaced by the critical one only on a
                        // critical hit.
                        txt.Style = StyleDamageDone;
                        if (flag == (int)AttackResult.HitUnstyled || flag == (int)AttackResult.HitStyle)
                        {
                            var dmg = damage + critical;
                            txt.Text = dmg.ToString();
                            if (critical > 0)
                                txt.Style = StyleDamageDoneCritic;
                        }
                        else
                        {
                            switch (att_result)
                            {
                                case AttackResult.Missed: txt.Text = $"missed"; break;
                                case AttackResult.Evaded: txt.Text = $"evaded"; break;
                                case AttackResult.Blocked: txt.Text = $"blocked"; break;
                                case AttackResult.Parried: txt.Text = $"parried"; break;
                                case AttackResult.Fumbled: txt.Text = $"fumbled"; break;
                                case AttackResult.Hidden: txt.Text = $"hidden"; break;
                                case AttackResult.NotInView: txt.Text = $"not in view"; break;
                                case AttackResult.TargetDead: txt.Text = $"dead"; break;
                                case AttackResult.TargetNotVisible: txt.Text = $"not visible"; break;
                                case AttackResult.OutOfRange: txt.Text = $"out of range"; break;
                                case AttackResult.Immune: txt.Text = $"immune"; break;
                            }
                        }
                        if (!string.IsNullOrEmpty(txt.Text))
                        {
                            AddToStack(txt, msg_type);
                        }
                        break;

                    case FloatingMessageType.DamageReceived:
                        txt.Style = StyleDamageReceived;
                        // Damage received has no critical style, but critical still adds to the
                        // shown number.
                        if (flag == (int)AttackResult.HitUnstyled || flag == (int)AttackResult.HitStyle)
                        {
                            var dmg = damage + critical;
                            txt.Text = dmg.ToString();
                        }
                        else
                        {
                            // Only five defensive results are named here, so Immune or OutOfRange,
                            // for example, shows nothing.
                            switch (att_result)
                            {
                                case AttackResult.Missed: txt.Text = $"missed"; break;
                                case AttackResult.Evaded: txt.Text = $"evaded"; break;
                                case AttackResult.Blocked: txt.Text = $"blocked"; break;
                                case AttackResult.Parried: txt.Text = $"parried"; break;
                                case AttackResult.Fumbled: txt.Text = $"fumbled"; break;
                            }
                        }
                        if (!string.IsNullOrEmpty(txt.Text))
                        {
                            AddToStack(txt, msg_type);
                        }
                        break;

                    case FloatingMessageType.HealingDone:
                        txt.Style = StyleHealingDone;
                        {
                            // Healing shows damage alone, and critical only selects the style. For
                            // example, damage 80 with critical 20 shows "80" in the critical
                            // style.
                            txt.Text = damage.ToString();
                        }
                        if (critical > 0)
                            txt.Style = StyleHealingDoneCritic;
                        // A number's text is never empty, so every healing event is shown,
                        // including "0".
                        if (!string.IsNullOrEmpty(txt.Text))
                        {
                            AddToStack(txt, msg_type);
                        }
                        break;
                    case FloatingMessageType.HealingReceived:
                        txt.Style = StyleHealingReceived;
                        {
                            txt.Text = damage.ToString();
                        }
                        if (!string.IsNullOrEmpty(txt.Text))
                        {
                            AddToStack(txt, msg_type);
                        }
                        break;
                }
            });
        }

        /// <summary>
        /// Shows server text in the DirectionAll lane. The type byte is not used, and null or empty
        /// text is skipped.
        /// </summary>
        private void DrasarioWebSocket_DataReceived_FloatingText(byte type, string text)
        {
            Dispatcher.Invoke(() =>
            {
                var txt = new TextBlock();
                txt.Style = StyleText0;
                txt.Text = text;
                if (!string.IsNullOrEmpty(txt.Text))
                {
                    AddToStack(txt, FloatingMessageType.Text);
                }
            });
        }

        /// <summary>
        /// Places a block in its lane. If the lane currently shows nothing, the block is displayed
        /// at once with the current time; otherwise it is queued for TimerTick. The handlers in
        /// this class call it on the UI thread because it may add the block to a panel.
        /// </summary>
        public void AddToStack(TextBlock txt, FloatingMessageType type)
        {
            lock (_lock)
            {
                switch (type)
                {
                    // DamageDone, HealingDone and SpellCasted share the DirectionOut lane and its
                    // queue.
                    case FloatingMessageType.DamageDone:
                    case FloatingMessageType.HealingDone:
                    case FloatingMessageType.SpellCasted:
                        // A push is allowed while Count < StackMaxSize, so up to 5 messages wait;
                        // later ones are dropped and never shown.
                        if (_overlaysOut.Count == 0)
                        {
                            DirectionOut.Children.Add(txt);
                            _overlaysOut.Add(new Overlay { Control = txt, Time = DateTime.UtcNow });
                        }
                        else if (_overlaysOutStack.Count < StackMaxSize)
                            _overlaysOutStack.Add(new Overlay { Control = txt, Time = DateTime.UtcNow });
                        break;

                    // Received damage and healing share the DirectionIn lane, with the same
                    // five-slot queue limit.
                    case FloatingMessageType.DamageReceived:
                    case FloatingMessageType.HealingReceived:
                        if (_overlaysIn.Count == 0)
                        {
                            DirectionIn.Children.Add(txt);
                            _overlaysIn.Add(new Overlay { Control = txt, Time = DateTime.UtcNow });
                        }
                        else if (_overlaysInStack.Count < StackMaxSize)
                            _overlaysInStack.Add(new Overlay { Control = txt, Time = DateTime.UtcNow });
                        break;

                    // Free text uses DirectionAll with the same show-or-queue rule.
                    case FloatingMessageType.Text:
                        if (_overlaysAll.Count == 0)
                        {
                            DirectionAll.Children.Add(txt);
                            _overlaysAll.Add(new Overlay { Control = txt, Time = DateTime.UtcNow });
                        }
                        else if (_overlaysAllStack.Count < StackMaxSize)
                            _overlaysAllStack.Add(new Overlay { Control = txt, Time = DateTime.UtcNow });
                        break;
                }
            }
        }

        /// <summary>
        /// On each base timer tick, first releases one queued block per lane, then removes shown
        /// blocks older than 10 seconds. Nothing happens until Ready is true, so queued blocks keep
        /// waiting.
        /// </summary>
        protected override void TimerTick(object sender, EventArgs e)
        {
            base.TimerTick(sender, e);
            if (!Ready)
                return;

            lock (_lock)
            {
                var now = DateTime.UtcNow;
                _remove.Clear();

                // Only the oldest queued block moves per tick, even if the lane already shows
                // others, so a burst drains one block per tick. Its Time is reset to now so its 10
                // seconds count from when it appears, not from when it was queued.
                if (_overlaysOutStack.Count > 0)
                {
                    var next = _overlaysOutStack[0];
                    Dispatcher.Invoke(() =>
                    {
                        DirectionOut.Children.Add(next.Control);
                        next.Time = now;
                        _overlaysOut.Add(next);
                    });
                    // Invoke has already run synchronously, so the block is in the lane list
                    // before it leaves the queue.
                    _overlaysOutStack.RemoveAt(0);
                }
                if (_overlaysInStack.Count > 0)
                {
                    var next = _overlaysInStack[0];
                    Dispatcher.Invoke(() =>
                    {
                        DirectionIn.Children.Add(next.Control);
                        next.Time = now;
                        _overlaysIn.Add(next);
                    });
                    _overlaysInStack.RemoveAt(0);
                }
                if (_overlaysAllStack.Count > 0)
                {
                    var next = _overlaysAllStack[0];
                    Dispatcher.Invoke(() =>
                    {
                        DirectionAll.Children.Add(next.Control);
                        next.Time = now;
                        _overlaysAll.Add(next);
                    });
                    _overlaysAllStack.RemoveAt(0);
                }

                // Expired overlays are gathered first because removing from a List while
                // enumerating it with foreach throws. For example, a block shown at t=0 s is
                // removed on the first tick after t=10 s.
                foreach (var overlay in _overlaysOut)
                    if (overlay.Time.AddSeconds(10) < now)
                        _remove.Add(overlay);
                foreach (var overlay in _remove)
                    _overlaysOut.Remove(overlay);
                // The block is also taken off the panel, not just out of the list, so it
                // disappears from the window.
                foreach (var overlay in _remove)
                    DirectionOut.Children.Remove(overlay.Control);
                // Cleared between lanes so one lane's expired blocks are not removed from the next
                // lane.
                _remove.Clear();

                foreach (var overlay in _overlaysIn)
                    if (overlay.Time.AddSeconds(10) < now)
                        _remove.Add(overlay);
                foreach (var overlay in _remove)
                    _overlaysIn.Remove(overlay);
                foreach (var overlay in _remove)
                    DirectionIn.Children.Remove(overlay.Control);
                _remove.Clear();

                foreach (var overlay in _overlaysAll)
                    if (overlay.Time.AddSeconds(10) < now)
                        _remove.Add(overlay);
                foreach (var overlay in _remove)
                    _overlaysAll.Remove(overlay);
                foreach (var overlay in _remove)
                    DirectionAll.Children.Remove(overlay.Control);
            }
        }

        /// <summary>
        /// Per-lane queue limit. Suppose 7 outgoing events reach an empty lane with no tick between
        /// them: 1 is shown, 5 are queued and 1 is dropped.
        /// </summary>
        private readonly static int StackMaxSize = 5;
        /// <summary>
        /// Values of the type byte in floating-message events. Text is used only by the
        /// floating-text handler.
        /// </summary>
        public enum FloatingMessageType
        {
            DamageDone = 0,
            DamageReceived = 1,
            HealingDone = 2,
            HealingReceived = 3,
            SpellCasted = 4,
            Text = 50
        }
        /// <summary>
        /// One shown or queued block. Time is set when the block is queued, reset when TimerTick
        /// shows it, and drives the 10-second expiry.
        /// </summary>
        public class Overlay
        {
            public TextBlock Control;
            public DateTime Time;
        }

        /// <summary>
        /// Filled from XAML resources in OnInitialize; each is null until then.
        /// </summary>
        private Style StyleDamageDone;
        private Style StyleDamageDoneCritic;
        private Style StyleDamageReceived;
        private Style StyleHealingDone;
        private Style StyleHealingDoneCritic;
        private Style StyleHealingReceived;
        private Style StyleSpellCastedDamage;
        private Style StyleSpellCastedDamageCritic;
        private Style StyleSpellCastedResisted;
        private Style StyleText0;

        /// <summary>
        /// Values of the flag byte. Only HitUnstyled and HitStyle count as hits, and results the
        /// handler gives no word for display nothing.
        /// </summary>
        public enum AttackResult
        {
            Any = 0,
            HitUnstyled = 1,
            HitStyle = 2,
            NotAllowed_ServerRules = 3,
            NoTarget = 5,
            TargetDead = 6,

            OutOfRange = 7,

            /// <summary>
            /// Attack missed the target.
            /// </summary>
            Missed = 8,

            /// <summary>
            /// Attack was evaded by the target.
            /// </summary>
            Evaded = 9,

            /// <summary>
            /// Attack was blocked by the target.
            /// </summary>
            Blocked = 10,

            /// <summary>
            /// Attack was parried by the target.
            /// </summary>
            Parried = 11,
            NoValidTarget = 12,

            /// <summary>
            /// Can't see it.
            /// </summary>
            TargetNotVisible = 14,

            Fumbled = 15,
            Bodyguarded = 16,

            Phaseshift = 17,
            Grappled = 18,

            Hidden = 97,

            NotInView = 98,

            Immune = 99
        }
    }
}
