/*
 * Wraps a panel that lives on the native side: most members are InternalCall externs bound by the
 * hosting runtime, and the public virtual lifecycle and input methods forward to private Base*
 * externs, so subclasses can override them and still reach the native behaviour. The JSON-config
 * constructor parses the config and builds a name-keyed table of AnimSequence objects from its
 * "anim_sequences" object. Enter turns off looping for flagged sequences, and Update advances
 * every sequence by dt before the native update runs. Entity-based overloads unwrap an Entity to
 * its numeric id before calling the id-based externs, and the lookup helpers assert when a name is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using LitJson;

namespace AresInterop.Flow
{
	public class Panel
	{
        // ---- Local Data ---

        protected JsonData _PanelData = null;
        /// <summary>
        /// Stays null when the config has no "anim_sequences" entry or the parameterless
        /// constructor was used; the methods that iterate or look up sequences check for null
        /// first.
        /// </summary>
        protected Dictionary<string, AnimSequence> _AllAnimSequences = null;

        /// <summary>
        /// C-Pointer to Panel object
        /// </summary>

        private IntPtr _c_obj;
		#region ---- External Methods ----
		
		/// <summary>
        /// Empty constructor for internal use. The AS object shouldn't be owned by C#
        /// </summary>

	    private Panel () 
        {
		}

        /// <summary>
        /// Constructor the panel using a config from our deserialized PanelConfig
        /// </summary>
        /// <param name="config">Raw json config</param>

        protected Panel(string config)
        {
            // A malformed config string fails here, before any sequence is built.
            _PanelData = JsonMapper.ToObject(config);
            JsonData animSequences = null;
            // Sequences are built only when SafeGet reports the key; otherwise the table stays
            // null and the panel simply has no sequences.
            if (_PanelData.SafeGet("anim_sequences", ref animSequences))
            {
                _AllAnimSequences = new Dictionary<string, AnimSequence>();
                // The keys are enumerated through an IDictionary cast below, so the entry must be
                // a JSON object rather than an array or value.
                Logger.Assert(animSequences.IsObject, "Animations sequences should be supplied as an object!");
                // Each key of the object becomes one sequence, built from that key and its value.
                foreach (string sequenceName in ((IDictionary)animSequences).Keys)
                {
                    AnimSequence seq = new AnimSequence(sequenceName, animSequences[sequenceName]);
                    // Keyed by the sequence's own SequenceName, not the JSON key; Dictionary.Add
                    // throws ArgumentException on a name already present, so each SequenceName
                    // must be unique.
                    _AllAnimSequences.Add(seq.SequenceName, seq);
                }
            }
        }

        /// <summary>
        /// Disables looping on the animations of every sequence that has the flag set.
        /// </summary>

        public void DisableLoopingForAllAnimSequences()
        {
            if (_AllAnimSequences != null)
            {
                foreach (AnimSequence seq in _AllAnimSequences.Values)
                {
                    // Only sequences flagged with DisableLooping are changed; the panel is passed
                    // in so the sequence can act on this panel's animations.
                    if(seq.DisableLooping)
                    {
                        seq.DisableLoopingOnAllAnimations(this);
                    }
                }
            }
        }

        /// <summary>
        /// These properties query native state on every read; nothing is cached on the C# side.
        /// </summary>
        public string Name { get { return GetName(); } }
        public bool Entered { get { return IsEntered(); } }
        /// <summary>
        /// Setting this forwards straight to PausePanelUpdates; reading asks IsPanelPaused.
        /// </summary>
        public bool UpdatesPaused { 
            get { return IsPanelPaused(); }
            set { PausePanelUpdates(value); }
        }

        /// <summary>
        /// The Base* externs are private, so subclasses reach the native handling only through the
        /// virtual wrappers further down.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern void BaseEnter();
        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern void BaseStartExit();
        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern void BaseExit();

        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern void BaseUpdate(float t, float dt);

        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern bool BaseHandleButtonPress(int controllerNumber, int playerNumber, int buttonNumber);
        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern bool BaseHandleButtonRelease(int controllerNumber, int playerNumber, int buttonNumber);
        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern bool BaseHandleKeyPress(int keyCode, bool ctrl, bool shift);
        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern bool BaseHandleKeyRelease(int keyCode, bool ctrl, bool shift);

        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern bool BaseOnLeftMouseDown(int x, int y);
        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern bool BaseOnLeftMouseUp(int x, int y);
        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern bool BaseOnLeftMouseClick(int x, int y);
        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern bool BaseOnRightMouseClick(int x, int y);
        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern void BaseOnMouseWheel(int amt);
        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern void BaseOnMouseMove(int deltaX, int deltaY, int absX, int absY);

        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern bool BaseOnTouchBegan(int touchIndex, int x, int y);
        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern bool BaseOnTouchEnded(int touchIndex, int x, int y);
        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern bool BaseOnTouchMoved(int touchIndex, int deltaX, int deltaY, int absX, int absY);

        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern void BaseOnPanelFocusChange(bool abGainedFocus);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void Show();
        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void Hide();

        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern string GetName();

        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern void PausePanelUpdates(bool abPaused);

        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern bool IsPanelPaused();

        [MethodImpl(MethodImplOptions.InternalCall)]
		private extern bool IsEntered();

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern bool IsHidden();

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern bool IsInFocus();

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern bool CanShareFocus();

        [MethodImpl(MethodImplOptions.InternalCall)]
		protected extern void SetFocusSharing(bool abCanShareFocus);

        /// <summary>
        /// Id-based form; the overload taking an Entity passes the entity's id here.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void AddAsStaticGeometry(uint aEnity, Vector3 pos, Quaternion rot, Vector3 scale);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void AddSceneAsStaticGeometry();

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void BuildStaticGeometry();

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void GotoNextScreen();

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void GotoPrevScreen();
		
		[MethodImpl(MethodImplOptions.InternalCall)]
        public extern void SetScene(string asScene);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void SetCamera(string asCameraName);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern Vector3 GetCameraPosition();

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern Vector3 GetCameraDirection();

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void Load(string asToLoad);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void LoadEntityFromType(string asType);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void LoadEntityFromConfigPath(string asPath);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void LoadEntitiesFromList(string asPath);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern uint CreateEntityIdFromType(string asType);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern uint CreateEntityIdFromConfigPath(string asPath);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern uint CreateAndDeserializeEntity(string asData);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void CreateEntitiesFromList(string asPath);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void DestroyEntity(uint e);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern Vector3 ConvertFromScreenPosition(float x, float y, float z = 0.5f);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern Vector3 ConvertToScreenPosition(float x, float y, float z = 0.5f);

        /// <summary>
        /// The plane is given as normal components plus d; the overload taking a Plane unpacks
        /// those fields in the same order.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern Vector3 CastAtPlane(float x, float y,  float nx, float ny, float nz, float d);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern Vector3 GetWorldPosition(float screenX, float screenY, float camDist);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void RetainLoadedItems(string aPanelName);

        /// <summary>
        /// Returns the base Widget type; the FindAndAssert helpers downcast the result to a
        /// specific widget class.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern Widget FindWidget(string aWidgetName);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern string AddSceneNode(string asAttachNodeName);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern Vector3 GetNodeWorldPosition(string aNodeName);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern Vector3 GetNodeLocalPosition(string aNodeName);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern Quaternion GetNodeWorldOrientation(string aNodeName);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern Quaternion GetNodeLocalOrientation(string aNodeName);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern bool SetNodePosition(string asNodeName, Vector3 pos);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void PlayOgreSceneAnim(string aAnimName, bool bStopAnims);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void PlayOgreEntityAnim(string aEntityName, string aAnimName, bool bStopAnims);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void ResetOgreSceneAnim(string aAnimName, bool bStopAnim);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void ResetOgreEntityAnim(string aEntityName, string aAnimName, bool bStopAnim);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void DisableOgreSceneAnim(string aAnimName);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void DisableOgreEntityAnim(string aEntityName, string aAnimName);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void StopAllSceneAnimations();

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void SetEntityAnimLooping(string aEntityName, string aAnimName, bool abShouldLoop);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern void SetSceneAnimLooping(string aAnimName, bool abShouldLoop);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern bool GetEntityAnimLooping(string aEntityName, string aAnimName);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern bool GetSceneAnimLooping(string aAnimName);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern bool IsAnimPlaying(string aAnimName);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern bool IsEntityAnimPlaying(string aEntityName, string aAnimName);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern bool IsAnimating();

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern bool IsMouseInHitbox(int x, int y);

        [MethodImpl(MethodImplOptions.InternalCall)]
		public extern bool DisplayAnimationNames();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern bool SetNodeVisibility(string nodeName, bool bVisible);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern bool SetPanelVisible(bool bVisible);


        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern Ray GetRayFromScreenPos(int mouseX, int mouseY);

		/// <summary>
		/// Returns the parsed config tree itself, not a copy, since JsonData is a reference type;
		/// it is null when the parameterless constructor was used.
		/// </summary>
		public JsonData PanelData
		{
			get
			{
				return _PanelData;
			}
		}

		/// <summary>
		/// False both when the name is absent and when the panel has no sequence table at all.
		/// </summary>
		public bool HasAnimSequence(string name)
		{
			return _AllAnimSequences != null && _AllAnimSequences.ContainsKey(name);
		}

		public AnimSequence GetAnimSequence(string name)
		{
			// Asserts before indexing, so a missing name is reported with its name in the message.
			Logger.Assert(HasAnimSequence(name), "Could not find AnimSequence: " + name);
			return _AllAnimSequences[name];
		}

		public void StartAnimSequence(string name, bool abStopAnims = false)
		{
			// abStopAnims defaults to false here but to true in ResetAllAnimSequences.
			GetAnimSequence(name).Start(this, abStopAnims);
		}

		public void ResetAllAnimSequences(bool abStopAnims = true)
		{
			if (_AllAnimSequences != null)
			{
				// Resets every sequence, flagged or not, passing the same abStopAnims to each.
				foreach(AnimSequence seq in _AllAnimSequences.Values)
				{
					seq.ResetAllAnims(this, abStopAnims);
				}
			}
		}

		/// <summary>
		/// Follows the NextSequence chain by name until a sequence has none, then returns that
		/// one's LastAnim; for A chaining to B and B chaining to C, asking for "A" returns C's
		/// LastAnim. Each step goes through GetAnimSequence, so a broken link triggers its assert.
		/// </summary>
		public AnimInfo GetLastAnimInSequence(string name)
		{
			AnimSequence sequence = GetAnimSequence(name);
			if (sequence.NextSequence != null)
			{
				return GetLastAnimInSequence(sequence.NextSequence);
			}
			else
			{
				return sequence.LastAnim;
			}
		}

		public ButtonWidget FindAndAssertWidget(string name)
		{
			// The 'as' cast yields null for a widget of another type, so a found widget that is
			// not a ButtonWidget fails the assert just like a missing one.
			ButtonWidget widget = FindWidget(name) as ButtonWidget;
			Logger.Assert(widget != null, "Couldn't find widget named: \"" + name + "\"");
			return widget;
		}

        public ParticleWidget FindAndAssertParticleWidget(string name)
        {
            // Same pattern as FindAndAssertWidget, but the assert fires unless the widget is a
            // ParticleWidget.
            ParticleWidget widget = FindWidget(name) as ParticleWidget;
            Logger.Assert(widget != null, "Couldn't find particle widget named: \"" + name + "\"");
            return widget;
        }
		
		/// <summary>
		/// The native enter runs first, then looping is switched off on flagged sequences, then the
		/// trace line; overrides should call base.Enter to keep both steps.
		/// </summary>
		public virtual void Enter()
		{
			BaseEnter();
			DisableLoopingForAllAnimSequences();
			Logger.Trace("Enter Panel: " + Name);
		}

		/// <summary>
		/// Only the native exit and a trace; the animation sequences are left as they are.
		/// </summary>
		public virtual void Exit()
		{
			BaseExit();
			Logger.Trace("Exit Panel: " + Name);
		}

		/// <summary>
		/// Sequences advance with dt before the native update runs; t goes only to the native side.
		/// </summary>
		public virtual void Update(float t, float dt)
		{
			if(_AllAnimSequences != null)
			{
				foreach(AnimSequence seq in _AllAnimSequences.Values)
				{
					// Each sequence receives the panel so it can drive this panel's animations as
					// it advances.
					seq.Update(dt , this);
				}
			}
			BaseUpdate(t, dt);
		}

		/// <summary>
		/// Begins the native exit; CanExit is a separate query that subclasses can override.
		/// </summary>
		public virtual void StartExit()
		{
			BaseStartExit();
		}

		/// <summary>
		/// The base answer is true; subclasses override this to report that the panel is not ready
		/// to leave.
		/// </summary>
		public virtual bool CanExit()
		{
			return true;
		}

		/// <summary>
		/// The input handlers return the native result; an override that handles the input itself
		/// can return without calling base, which skips the native handling.
		/// </summary>
		public virtual bool HandleButtonPress(int controllerNumber, int playerNumber, int buttonNumber)
		{
			return BaseHandleButtonPress(controllerNumber, playerNumber, buttonNumber);
		}

		public virtual bool HandleButtonRelease(int controllerNumber, int playerNumber, int buttonNumber)
		{
			return BaseHandleButtonRelease(controllerNumber, playerNumber, buttonNumber);
		}

		public virtual bool HandleKeyPress(int keyCode, bool ctrl, bool shift)
		{
			return BaseHandleKeyPress(keyCode, ctrl, shift);
		}

		public virtual bool HandleKeyRelease(int keyCode, bool ctrl, bool shift)
		{
			return BaseHandleKeyRelease(keyCode, ctrl, shift);
		}

		public virtual bool OnLeftMouseDown(int x, int y)
		{			
			return BaseOnLeftMouseDown(x, y);
		}

		public virtual bool OnLeftMouseUp(int x, int y)
		{			
			return BaseOnLeftMouseUp(x, y);
		}

		public virtual bool OnLeftMouseClick(int x, int y)
		{			
			return BaseOnLeftMouseClick(x, y);
		}

		public virtual bool OnRightMouseClick(int x, int y)
		{
			return BaseOnRightMouseClick(x, y);
		}
		
		/// <summary>
		/// Wheel and move handlers return nothing, unlike the button, key, mouse-click and touch
		/// handlers.
		/// </summary>
		public virtual void OnMouseWheel(int amt)
		{			
			BaseOnMouseWheel(amt);
		}

		public virtual void OnMouseMove(int deltaX, int deltaY, int absX, int absY)
		{
			BaseOnMouseMove(deltaX, deltaY, absX, absY);
		}

		/// <summary>
		/// Touch handlers pass touchIndex through so the native side can tell simultaneous touches
		/// apart.
		/// </summary>
		public virtual bool OnTouchBegan(int touchIndex, int x, int y)
		{
			return BaseOnTouchBegan(touchIndex, x, y);
		}

		public virtual bool OnTouchEnded(int touchIndex, int x, int y)
		{
			return BaseOnTouchEnded(touchIndex, x, y);
		}

		public virtual bool OnTouchMoved(int touchIndex, int deltaX, int deltaY, int absX, int absY)
		{
			return BaseOnTouchMoved(touchIndex, deltaX, deltaY, absX, absY);
		}

		/// <summary>
		/// Empty by default with no native counterpart; gestures reach only subclasses that
		/// override this.
		/// </summary>
		public virtual void OnGesture(int touchIndex, GestureType type, GestureDirection direction)
		{
		}

		/// <summary>
		/// Forwards focus gain or loss to the native panel; overrides should call base to keep that
		/// behaviour.
		/// </summary>
		public virtual void OnPanelFocusChange(bool abGainedFocus)
		{
			BaseOnPanelFocusChange(abGainedFocus);	
		}

        public void AddAsStaticGeometry(Entity e, Vector3 aPos, Quaternion aRot, Vector3 aScale)
        {
            // Unwraps the entity to its numeric id for the id-based extern.
            AddAsStaticGeometry(e._iId, aPos, aRot, aScale);
        }

        /// <summary>
        /// Each call creates a native entity and wraps its id in a new Entity value.
        /// </summary>
        public Entity CreateEntityFromType(string asType)
        {
            uint entityId = CreateEntityIdFromType(asType);
            return new Entity(entityId);
        }

        /// <summary>
        /// Same as CreateEntityFromType, but the entity is described by a config path.
        /// </summary>
        public Entity CreateEntityFromConfigPath(string asPath)
        {
            uint entityId = CreateEntityIdFromConfigPath(asPath);
            return new Entity(entityId);
        }

        public void DestroyEntity(Entity e)
        {
            // Null entities are skipped, so the native destroy is called only for entities that
            // hold an id.
            if (!e.IsNull)
                DestroyEntity(e._iId);
        }

        /// <summary>
        /// Convenience overload that takes an XNA Plane and forwards its Normal.X, Normal.Y,
        /// Normal.Z and D to the component-wise extern.
        /// </summary>
        public Vector3 CastAtPlane(float x, float y, Plane plane)
        {
            return CastAtPlane(x, y, plane.Normal.X, plane.Normal.Y, plane.Normal.Z, plane.D);
        }

		#endregion
	};
}
