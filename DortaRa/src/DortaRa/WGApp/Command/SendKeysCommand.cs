/*
 * Turns a key text into a cached InputSender and replays it toward a gesture's target window. It
 * also keeps one static recording target that receives keys captured by HotkeyRecorder. The
 * private constructor links Keys, UseTextByDefaultSyntax and DiffLeftRightModifiers, so a change
 * to any of them rebuilds the cached sender. Execute sends from that cache on a pool task and
 * stores the task. In Mapping mode, OnEnd later waits for that task and then sends the key-up
 * half. The ShouldSerialize methods leave settings out of serialized output while they hold their
 * default values.
 */
using PInvoke;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using DortaRa.I18N;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGCore;
using System.Runtime.CompilerServices;
using App;
using Recognition;
using Resources;


namespace DortaRa.WGApp.Command
{
    [SerializationTypeId("SendKeys")]
    class SendKeysCommand : ICommand
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Two sender sequences built once; when the cached sender's sequence equals either one
        /// exactly, Execute locks the workstation instead of sending input.
        /// </summary>
        static List<InputSender.KeyBD> WinL = new InputSender("XKeys.Windows.L!", false, true).Concated;
        static List<InputSender.KeyBD> WinL2 = new InputSender("#L", false, true).Concated;
        /// <summary>
        /// One entry per SendMode, filled by the static constructor; each Desc is a localization
        /// key such as "Send.Mode:Toggle".
        /// </summary>
        public static EnumTuple[] SendModes;

        /// <summary>
        /// Pairs a boxed SendMode with a localization key; ToString looks the key up on every call,
        /// so the shown text follows the current LangDict.
        /// </summary>
        public class EnumTuple
        {
            public object Var { get; }
            public string Desc { get; }

            public EnumTuple(SendMode @var, string desc)
            {
                Var = BoxPool.Get(@var);
                Desc = desc;
            }

            public override string ToString() => LangDict.Shared.Get(Desc);
        }

        private readonly RxProp<bool> _mUseTextByDefaultSyntax = new RxProp<bool>(false);
        public RxProp<bool> UseTextByDefaultSyntax => _mUseTextByDefaultSyntax;
        /// <summary>
        /// Serialized only when the value differs from its default; Secured and
        /// DiffLeftRightModifiers below are written only when true, and ActivateTargetWindow only
        /// when false.
        /// </summary>
        public bool ShouldSerializeUseTextByDefaultSyntax() => !UseTextByDefaultSyntax.IsValueEqualsDefault;

        private readonly RxProp<string> _mKeys = new RxProp<string>(string.Empty);

        /// <summary>
        /// Display text for the keys, written by SyncRecordingKeysFromKeys or by the recording
        /// callback; it is not serialized.
        /// </summary>
        [NonSerialized] public readonly RxProp<string> RecordingKeys = new RxProp<string>(string.Empty);

        public RxProp<string> Keys => _mKeys;

        private readonly RxProp<bool> _mSecured = new RxProp<bool>(false);
        public RxProp<bool> Secured => _mSecured;
        public bool ShouldSerializeSecured() => Secured.Value;

        public enum SendMode { DownUp, Mapping, Toggle, Down, Up }
        private readonly RxProp<SendMode> _mMode = new RxProp<SendMode>(SendMode.DownUp);
        public RxProp<SendMode> Mode => _mMode;
        public bool ShouldSerializeMode() => !Mode.IsValueEqualsDefault;

        private readonly RxProp<bool> _mActivateTargetWindow = new RxProp<bool>(true);
        public RxProp<bool> ActivateTargetWindow => _mActivateTargetWindow;
        public bool ShouldSerializeActivateTargetWindow() => !ActivateTargetWindow.Value;

        private readonly RxProp<bool> _mDiffLeftRightModifiers = new RxProp<bool>(false);
        public RxProp<bool> DiffLeftRightModifiers => _mDiffLeftRightModifiers;
        public bool ShouldSerializeDiffLeftRightModifiers() => DiffLeftRightModifiers.Value;

        /// <summary>
        /// The Command that is currently recording keys
        /// </summary>
        public static readonly RxProp<SendKeysCommand> S_RecordingTarget;

        /// <summary>
        /// Null when Keys is empty or failed to parse, in which case Execute sends nothing.
        /// </summary>
        [NonSerialized] private InputSender _cachedSend;
        /// <summary>
        /// Task of the most recent Execute; OnEnd takes it and clears the field.
        /// </summary>
        private Task _curExecution;


        static SendKeysCommand()
        {
            SendModes = EnumInfo<SendMode>.Values.Select(v => new EnumTuple(v, $"Send.Mode:{v}")).ToArray();

            S_RecordingTarget = new RxProp<SendKeysCommand>();
            /* release the former recording target, stop and update the target's keys text, then start the new recording target */
            S_RecordingTarget.Buffer(2, 1).Subscribe(ls =>
            {
                var former = ls[0];
                var later = ls[1];
                // The handler is always detached first, so switching targets never attaches it
                // twice.
                HotkeyRecorder.KeysChanged -= OnRecordingKeysChanged;
                if (later != null)
                {
                    HotkeyRecorder.KeysChanged += OnRecordingKeysChanged;
                    HotkeyRecorder.Recording = true;
                    // Placeholder text stays until HotkeyRecorder reports the first keys.
                    later.RecordingKeys.Value = LangDict.Shared.Get("Send.NoKeyRecorded");
                }
                else
                {
                    HotkeyRecorder.Recording = false;
                    // When recording stops, the former target's display text is rebuilt from its
                    // stored Keys.
                    former?.SyncRecordingKeysFromKeys();
                }
            });
        }

        /// <summary>
        /// Chains to the private constructor so the rebuild subscription exists before the values
        /// are assigned; a null activateTargetWindow becomes true.
        /// </summary>
        public SendKeysCommand(string keys, bool secured, SendMode mode, bool useTextByDefaultSyntax, bool? activateTargetWindow, bool diffLeftRightModifiers) : this()
        {
            Keys.Value = keys;
            Secured.Value = secured;
            Mode.Value = mode;
            UseTextByDefaultSyntax.Value = useTextByDefaultSyntax;
            ActivateTargetWindow.Value = activateTargetWindow ?? true;
            DiffLeftRightModifiers.Value = diffLeftRightModifiers;
        }

        private SendKeysCommand()
        {
            // Item1 is the key text, Item2 the text-by-default flag and Item3 the left/right
            // modifier flag; a change to any of them rebuilds the sender.
            Keys.CombineLatest(_mUseTextByDefaultSyntax, _mDiffLeftRightModifiers).Subscribe(k =>
            {
                if (!string.IsNullOrEmpty(k.Item1))
                {
                    // On a parse failure the sender is dropped, so Execute sends nothing rather
                    // than keys that no longer match the text.
                    try { _cachedSend = new InputSender(k.Item1, k.Item2, k.Item3); }
                    catch (Exception) { _cachedSend = null; } // invalid syntax
                }
                else
                    _cachedSend = null;

                // Runs after every change, so while recording OnRecordingKeysChanged overwrites
                // this text right after it sets Keys.
                SyncRecordingKeysFromKeys();
            });
        }

        public void SyncRecordingKeysFromKeys()
        {
            // An empty Keys gives the "no key recorded" text, and a TextByKeys result of null
            // gives the "cannot convert" text.
            RecordingKeys.Value = !string.IsNullOrEmpty(Keys.Value)? InputSender.TextByKeys(Keys.Value, UseTextByDefaultSyntax.Value, false) 
                ?? LangDict.Shared.Get("Send.CannotCovertToKeys") : LangDict.Shared.Get("Send.NoKeyRecorded");                    
        }

        public void SetRecording(bool record)
        {
            // Passing false clears the shared target even when another command is the one
            // recording.
            S_RecordingTarget.Value = record? this : null;
            // When Keys equals one of four StringTable texts, a space is appended, and that change
            // rebuilds the sender.
            if (!record)
                if(Keys.Value == StringTable.Text557() || Keys.Value == StringTable.Text558() || Keys.Value == StringTable.Text559() || Keys.Value == StringTable.Text560())
                    Keys.Value += " ";
        }

        private static void OnRecordingKeysChanged(List<(Keys, bool)> keys)
        {
            // Assumes a target is set; the handler is attached only while S_RecordingTarget holds
            // a non-null command.
            var command = S_RecordingTarget.Value;
            command.Keys.Value = InputSender.KeysByKeyList(keys, command.UseTextByDefaultSyntax.Value, true);
            // Set after Keys so it replaces the text that the Keys subscription just produced.
            command.RecordingKeys.Value = InputSender.LocalizeKeyList(keys);
        }

        public ValueTask Execute(GestureIntent intent, GesturePath gesture, TargetQuery query, TargetLocator locator, TargetMode mode)
        {
            // With no sender or no sequence, the command returns an already completed ValueTask.
            if (_cachedSend?.Concated == null)
                return default;

            // The window is not activated when the gesture's first token is an EdgeCornerTarget.
            bool shouldActivate = ActivateTargetWindow.Value && !(gesture.First() is EdgeCornerTarget);
            // Settings are copied before Task.Run so a later edit does not change a send that is
            // already running.
            InputSender send = _cachedSend;
            SendMode sendMode = Mode.Value;
            var keys = Keys.Value;

            // Cursor placement is wanted when the command does not run on recognize or the gesture
            // ends with a PointsSegment, and the loop then keeps it only if some token is a
            // PointsSegment.
            var shouldSetCursorPos = !intent.ExecuteOnRecognize.Value || gesture.Last() is PointsSegment;
            bool didSetCursorPos = false;
            if (shouldSetCursorPos)
            {
                shouldSetCursorPos = false;
                foreach (var token in gesture)
                    if (token is PointsSegment)
                    {
                        shouldSetCursorPos = true;
                        break;
                    }
            }

            if (send.Concated.SequenceEqual(WinL) || send.Concated.SequenceEqual(WinL2))
            {
                User32Ex.LockWorkStation();
                return default;
            }
            else
            {
                return new ValueTask(_curExecution = Task.Run(() =>
                {
                    try
                    {
                        if (shouldActivate)
                            WindowUtilities.ActivateTopLevelWindow((IntPtr)query.WinId);

                        // The cursor moves to query.Pos at most once, at the first key whose
                        // Message lies between 512 and 526 inclusive.
                        if (shouldSetCursorPos)
                            foreach (var key in send.Concated)
                                if ((int)key.Message >= 512 && (int)key.Message <= 526)
                                {
                                    didSetCursorPos = true;
                                    User32.SetCursorPos((int)query.Pos.X, (int)query.Pos.Y);
                                    break;
                                }

                        if (didSetCursorPos)
                        {
                            var X = (int)query.Pos.X;
                            var Y = (int)query.Pos.Y;
                            // Confines the cursor to that single point during the send; the
                            // finally block releases it even when sending throws.
                            User32Ex.ClipCursor(new RECT { left = X, top = Y, right = X, bottom = Y });
                        }

                        // DownUp maps to Tap, while Mapping sends only Down here and leaves the
                        // matching Up to OnEnd.
                        send.Send(sendMode == SendMode.DownUp ? InputSender.KeyAct.Tap
                            : sendMode == SendMode.Down ? InputSender.KeyAct.Down :
                            sendMode == SendMode.Up ? InputSender.KeyAct.Up :
                            sendMode == SendMode.Toggle ? InputSender.KeyAct.Toggle : sendMode == SendMode.Mapping ? InputSender.KeyAct.Down : throw new ArgumentOutOfRangeException(),
                            5, HostContext.GetCurrent().InputTag);
                    }
                    catch (Exception e)
                    {
                        // Errors are logged and not rethrown, so the returned ValueTask still
                        // completes normally.
                        log.Error("SendCommand exception:", e);
                    }
                    finally
                    {
                        if (didSetCursorPos)
                            User32Ex.ClipCursor(null);
                    }
                }));
            }
        }

        /// <summary>
        /// Mapping mode returns Secondary and every other mode returns Primary.
        /// </summary>
        public ShellRegion OnKeyDown(TypedId key)
        {
            if (Mode.Value == SendMode.Mapping)
                return ShellRegion.Secondary;

            return ShellRegion.Primary;
        }
        public ValueTask OnEnd()
        {
            var send = _cachedSend;
            // Taking and clearing the task pairs one OnEnd with the latest Execute.
            var task = _curExecution;
            _curExecution = null;
            return (Mode.Value == SendMode.Mapping && send != null)
                ? new ValueTask(Task.Run(() =>
                {
                    try
                    {
                        // Waits for a send that has not yet finished, so the Up never overtakes
                        // the Down from Execute.
                        if(task.Status != TaskStatus.Canceled && task.Status != TaskStatus.Faulted && task.Status != TaskStatus.RanToCompletion)
                            task.Wait();

                        send.Send(InputSender.KeyAct.Up, 5, HostContext.GetCurrent().InputTag);
                    }
                    catch(Exception e)
                    {
                        log.Error("SendCommand end exception: ", e);
                    }
                })) : default;
        }



        public IObservable<string> Description(Func<string, string> tr)
        {
            // While Secured is true, the description is masked as "******" rather than showing the
            // keys.
            return RecordingKeys.CombineLatest(Secured).Select(v => v.Item2 ? "******" : v.Item1);
        }

        /// <summary>
        /// Copies the six settings; RecordingKeys and the cached sender are rebuilt by the
        /// constructor's subscription.
        /// </summary>
        public ICommand Clone()
            => new SendKeysCommand(Keys.Value, Secured.Value, Mode.Value, UseTextByDefaultSyntax.Value, ActivateTargetWindow.Value, DiffLeftRightModifiers.Value);
    }
}
