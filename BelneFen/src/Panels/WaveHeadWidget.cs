/*
 * A wave-counter slot on a parent panel that shows a dino head model, with a companion "X" overlay
 * widget and a "poof" particle widget. Enter asks the parent, through "create_widget" messages, to
 * create both companions under names built from this widget's own name, and starts everything
 * hidden. SetDinoType loads the head model from dino_info, or hides the slot when the type is
 * empty. Show and Hide run in/out animation sequences on the parent, named in this widget's data.
 */
using AresInterop;
using AresInterop.Flow;
using LitJson;
using Microsoft.Xna.Framework;

namespace BelneFen.Panels
{
    public class WaveHeadWidget : ButtonWidget
    {
        public string DinoType
        {
            get { return _DinoType; }
        }
        private string _DinoType = string.Empty;

        /// <summary>
        /// Created in Enter; until then it is null, which ShowXModel allows for but SetDinoType
        /// does not.
        /// </summary>
        private ButtonWidget _XModel = null;
        private ParticleWidget _Poof = null;

        public WaveHeadWidget(string asData, MenuPanel aParent)
            : base(asData, aParent)
        {
        }

        public override void Enter()
        {
            base.Enter();
            JsonData newWidgetData = new JsonData();

            newWidgetData["style"] = "wave_counter_x";
            // The names come from this widget's name, so each wave head needs its own name for
            // FindAndAssertWidget to return its own companions.
            newWidgetData["name"] = this.Name + "_XModel";
            newWidgetData["attach"] = ParentNode;

            Message createWidget = new Message("create_widget", newWidgetData);
            _Parent.HandleMessage(createWidget);
            _XModel = _Parent.FindAndAssertWidget((string)newWidgetData["name"]);


            // The same JsonData is reused, so the poof also keeps "attach" set to ParentNode and
            // only gets style, name and the widget's location_offset changed.
            newWidgetData["style"] = "wave_counter_poof";
            newWidgetData["name"] = this.Name + "_Poof";
            newWidgetData["location_offset"] = _WidgetData["location_offset"];
            Message createPoof = new Message("create_widget", newWidgetData);
            _Parent.HandleMessage(createPoof);
            _Poof = _Parent.FindWidget((string)newWidgetData["name"]) as ParticleWidget;
            Logger.Assert(_Poof != null, "Could not create ParticleWidget " + (string)newWidgetData["name"]);

            this.Disabled = true;
            _XModel.Disabled = true;
        }

        public void SetDinoType(string dinoType)
        {
            // Setting the same type again does nothing, which keeps the model from being reloaded
            // on every call.
            if (_DinoType == dinoType)
                return;

            _DinoType = dinoType;

            if (_DinoType == string.Empty)
            {
                Disabled = true;
                _XModel.Disabled = true;
                return;
            }

            JsonData dinoInfo = Config.Instance["dino_info"][dinoType];
            Logger.Assert(dinoInfo != null, "Could not find data for dino " + dinoType + " in dino_info.txt");
            SetModel(Json.ReadString(dinoInfo, "head_model", string.Empty));
            // Turns the head on but leaves the X overlay as it was; ShowXModel controls the
            // overlay separately.
            Disabled = false;
        }

        public void ShowXModel(bool show)
        {
            if (_XModel != null)
                _XModel.Disabled = !show;
        }

        public void StartParticle()
        {
            _Poof.Start();
        }

        public void Show()
        {
            string animName = (string)_WidgetData["in_anim"];            
            // The animation runs on the parent panel, so the sequence named by in_anim must exist
            // in the parent's data.
            _Parent.StartAnimSequence(animName, false);            
        }

		public void Hide()
        {
            string animName = (string)_WidgetData["out_anim"];            
            _Parent.StartAnimSequence(animName, false);
        }
    }
}
