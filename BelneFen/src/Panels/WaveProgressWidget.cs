/*
 * Moves a marker widget and stretches a bar widget across a wave progress display by interpolating
 * their X position and scale between start and end values read from the widget's config.
 */
using AresInterop.Flow;
using Microsoft.Xna.Framework;

namespace BelneFen.Panels
{
	public class WaveProgressWidget : ButtonWidget
	{
		private ButtonWidget _Compy;
		private ButtonWidget _Progress;
		
		private const float FILL_SPEED = 0.1f;
		private float _fCurrentPercent;
		
		private float _fCompyStart;
		private float _fCompyEnd;
		
		private float _fBarStart;
		private float _fBarScaleStart;
		
		private float _fBarEnd;
		private float _fBarScaleEnd;
		
        public WaveProgressWidget(string asConfig, MenuPanel aParent)
			: base(asConfig, aParent)
        {
			// All six endpoints are read directly from this widget's own config data.
			_fCompyStart = (float)_WidgetData["compy_start_position"];
			_fCompyEnd 	 = (float)_WidgetData["compy_end_position"];
			
			_fBarStart  	= (float)_WidgetData["bar_start_position"];
			_fBarScaleStart = (float)_WidgetData["bar_start_scale"];
			
			_fBarEnd		= (float)_WidgetData["bar_end_position"];
			_fBarScaleEnd 	= (float)_WidgetData["bar_end_scale"];
        }
		
		public override void Enter()
		{
			base.Enter();
		}
		
		public override void Update ( float t, float dt)
		{
			base.Update (t, dt);
			
			// Siblings are looked up on every update until both are found, so they may be created
			// after this widget.
			if(_Compy == null)
			{
				_Compy = (ButtonWidget)_Parent.FindWidget("compy_progress");
			}
			
			if(_Progress == null)
			{
				_Progress = (ButtonWidget)_Parent.FindWidget("bar_progress");
			}
			
			// The pieces are only moved while the current percent is below 1.
			if(_Compy != null && _Progress != null && _fCurrentPercent < 1.0f)
				UpdatePositions(_fCurrentPercent);
		}
		
		/// <summary>
		/// afAmount 0 gives the start values and 1 the end; with a marker from 0 to 10, 0.5 puts it
		/// at X 5. Only the X of position and scale changes.
		/// </summary>
		private void UpdatePositions(float afAmount)
		{
			Vector3 pos = _Compy.Position;
			
			pos.X = MathHelper.Lerp(_fCompyStart, _fCompyEnd, afAmount);
			
			_Compy.Position = pos;
			
			float t = MathHelper.Lerp(_fBarStart, _fBarEnd, afAmount);
			
			float barscale = MathHelper.Lerp(_fBarScaleStart, _fBarScaleEnd, afAmount);
			
			pos = _Progress.Position;
			pos.X = t;
			_Progress.Position = pos;
			
			pos = _Progress.Scale;
			pos.X = barscale;
			_Progress.Scale = pos;
		}
	}
}
