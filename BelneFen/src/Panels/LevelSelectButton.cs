using Microsoft.Xna.Framework;
using AresInterop;
using AresInterop.Flow;


namespace BelneFen.Panels
{
	/// <summary>
	/// Button in the level select screen which can show medals
	/// </summary>
	public class LevelSelectButton : ButtonWidget
	{
		public LevelSelectButton (string asData, MenuPanel aParent) : base(asData, aParent)
		{
		}

		public override void Enter ()
		{
			base.Enter ();

			SetMedals(0);
			// A fresh entry shows no medals and an unlocked button until UpdatePlayerProgress
			// applies saved progress.
			SetLocked(false);
		}

		public void SetMedals(int numMedals)
		{
			string medal = string.Empty;
			_WidgetData.SafeGet("medal_name", ref medal);
			
			// Medal nodes are named medal_name plus 1 to 3; with numMedals 2, nodes 1 and 2 show
			// and 3 hides.
			for( int i = 1; i <= 3; i++ )
				SetNodeVisibility( medal + i, i <= numMedals );

		}

		public void SetLocked(bool locked)
		{
			string lockNode = string.Empty;
			_WidgetData.SafeGet("lock_node", ref lockNode);

			// Hiding the lock alone would leave the button pressable, so the hit box follows the
			// lock state.
			SetNodeVisibility(lockNode, locked);
			//setting the hit box disabled.
			SetHitBoxEnabled( !locked );
		}
	}
}
