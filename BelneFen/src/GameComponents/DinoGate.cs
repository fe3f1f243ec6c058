/*
 * Drives a gate entity's animations and sounds through a spawn sequence. The constructor reads
 * animation names and sound cues from creation data, and Init must run before any public call
 * because every call uses the entity's Ogre component. Outside callers move the gate through its
 * states with OnFirstWaveStart, StartRumbleOpen, Open, OnFirstDinoInWaveSpawn and Close. Each of
 * these plays an animation and starts or fades the rumble loop. The gate changes its own state
 * only when the open animation ends, which sets GS_OPEN, and IsOpen reports that state or the open
 * rumble.
 */
using System;
using AresInterop;
using AresInterop.NativeComponents;

namespace BelneFen.GameComponents
{
    public class DinoGate : AresScriptComponent
    {
        /// <summary>
        /// The constructor never sets this, so it starts at GS_PRESPAWN, the enum's zero value, and
        /// IsOpen is false until a rumble-open or the end of the open animation.
        /// </summary>
        private GateState _State;
        private OgreEntityComponent _OgreEnt;

        private String _RumbleOpen;
        private String _RumbleClosed;
        private String _OpenAnim;
        private String _CloseAnim;
        private String _IdleOpen;
        private String _IdleClosed;

        private String _RumbleSound;
        private String _OpenSound;
        private String _CloseSound;

        /// <summary>
        /// Handle returned by Interop.PlaySoundCue for the running rumble loop, or -1 before any
        /// rumble has played. StopRumbleSound does not clear it, so a later PlayRumbleSound stops
        /// the same handle again before starting a new one.
        /// </summary>
        private Int32 _CurrentRumbleSound;

        /// <summary>
        /// Read from "wave_max_rumble_delay" and only exposed through MaxRumbleDelay.
        /// </summary>
        private Single _MaxRumbleDelay;

        public Boolean IsOpen
        {
            get { return (_State == GateState.GS_OPEN || _State == GateState.GS_OPENRUMBLE); }
        }

        public Single MaxRumbleDelay
        {
            get { return _MaxRumbleDelay; }
        }

        public DinoGate(Entity e, String data)
            : base(e, data)
        {
            _RumbleOpen = String.Empty;
            _RumbleClosed = String.Empty;
            _OpenAnim = String.Empty;
            _CloseAnim = String.Empty;
            _IdleOpen = String.Empty;
            _IdleClosed = String.Empty;

            _RumbleSound = String.Empty;
            _OpenSound = String.Empty;
            _CloseSound = String.Empty;

            _CurrentRumbleSound = -1;

            _MaxRumbleDelay = 3.0f;

            _CreationData.SafeGet("rumble_open", out _RumbleOpen);
            _CreationData.SafeGet("rumble_closed", out _RumbleClosed);
            _CreationData.SafeGet("open_anim", out _OpenAnim);
            _CreationData.SafeGet("close_anim", out _CloseAnim);
            _CreationData.SafeGet("idle_open", out _IdleOpen);
            _CreationData.SafeGet("idle_closed", out _IdleClosed);

            _CreationData.SafeGet("rumble_sound", out _RumbleSound);
            _CreationData.SafeGet("open_sound", out _OpenSound);
            _CreationData.SafeGet("close_sound", out _CloseSound);

            _CreationData.SafeGet("wave_max_rumble_delay", out _MaxRumbleDelay);
        }

        public override void Init()
        {
            base.Init();

            _OgreEnt = Parent.As<OgreEntityComponent>();

            Logger.Assert(_OgreEnt != null, "Could not find OgreEntityComponent for DinoGate object");

            // The gate starts on the closed idle animation with the same true flag the rumble
            // loops use. The open and close animations pass false.
            _OgreEnt.PlayAnim(_IdleClosed, true);
        }

        /// <summary>
        /// Empty on purpose: the gate changes only through HandleMessage and the public calls.
        /// </summary>
        public override void Update(Single t, Single dt)
        {
        }

        public override void HandleMessage(Message msg)
        {
            switch (msg.MessageType)
            {
                case "AnimationEnded": OnAnimationEnded(msg.Data); break;
            }
        }

        private void OnAnimationEnded(LitJson.JsonData data)
        {
            String animName = (String)data["anim_name"];

            // Only the end of the open animation moves the state. The end of the close or rumble
            // animations leaves the state as the last public call set it.
            if (animName == _OpenAnim)
            {
                _State = GateState.GS_OPEN;
            }
        }

        /// <summary>
        /// GS_OPENRUMBLE counts as open in IsOpen, unlike GS_OPENING.
        /// </summary>
        public void StartRumbleOpen()
        {
            _OgreEnt.PlayAnim(_RumbleOpen, true);
            _State = GateState.GS_OPENRUMBLE;
            PlayRumbleSound();
        }

        public void OnFirstWaveStart()
        {
            _OgreEnt.PlayAnim(_RumbleClosed, true);
            _State = GateState.GS_CLOSEDRUMBLE;
            PlayRumbleSound();
        }

        /// <summary>
        /// The state stays GS_OPENING, and IsOpen stays false, until the AnimationEnded message for
        /// _OpenAnim arrives.
        /// </summary>
        public void Open()
        {
            _OgreEnt.PlayAnim(_OpenAnim, false);
            _State = GateState.GS_OPENING;
            StopRumbleSound();
            PlayOpenSound();
        }

        public void Close()
        {
            _OgreEnt.PlayAnim(_CloseAnim, false);
            _State = GateState.GS_DONESPAWNING;
            StopRumbleSound();
            PlayCloseSound();
        }

        /// <summary>
        /// Leaves _State unchanged and plays no new sound; it only swaps the animation and fades
        /// the rumble.
        /// </summary>
        public void OnFirstDinoInWaveSpawn()
        {
            _OgreEnt.PlayAnim(_IdleOpen, false);
            StopRumbleSound();
        }

        public void PlayRumbleSound()
        {
            // An empty cue name skips the rumble entirely. Otherwise the previous handle is
            // stopped first, so repeated calls don't stack rumble loops.
            if (_RumbleSound.Length > 0)
            {
                Interop.StopSound(_CurrentRumbleSound);
                _CurrentRumbleSound = Interop.PlaySoundCue(_RumbleSound);
            }
        }

        public void StopRumbleSound()
        {
            // Fades whatever handle was stored last, over 0.5 with the trailing true flag.
            Interop.FadeSoundOut(_CurrentRumbleSound, 0.5f, true);
        }

        public void PlayOpenSound()
        {
            if (_OpenSound.Length > 0)
                Interop.PlaySoundCue(_OpenSound);
        }

        public void PlayCloseSound()
        {
            if (_CloseSound.Length > 0)
                Interop.PlaySoundCue(_CloseSound);
        }
    }

    /// <summary>
    /// NUM_GATE_STATES is a count marker and is never assigned to _State. GS_CLOSEDRUMBLE comes
    /// from OnFirstWaveStart and GS_DONESPAWNING from Close.
    /// </summary>
    public enum GateState
    {
        GS_PRESPAWN,
        GS_CLOSEDRUMBLE,
        GS_OPENING,
        GS_OPEN,
        GS_OPENRUMBLE,
        GS_DONESPAWNING,
        NUM_GATE_STATES
    }
}
