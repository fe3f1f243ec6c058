/*
 * Shows the dinos still to spawn in the current wave as a row of head widgets on the HUD. The
 * constructor collects the widgets named wave_head_0, wave_head_1 and so on, stopping at the first
 * missing index. SetNewWave fills the heads in order from the wave's unspawned list and starts
 * particles on the filled ones. OnGroupFinished hides each head whose dino type no longer appears
 * in that list. Both update paths return early when the wave counter element is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AresInterop;

namespace BelneFen.Panels
{
	public class WaveDisplay
	{
		private Hud _Parent;
		private List<WaveHeadWidget> _DinoHeads = new List<WaveHeadWidget>();
        private GameComponents.DinoWave _CurrentWave;

		public WaveDisplay(Hud parent)
		{
			_Parent = parent;

			// The search stops at the first gap, so with heads 0, 1 and 3 only heads 0 and 1 are
			// used.
			int count = 0;
			WaveHeadWidget dino = _Parent.FindWidget("wave_head_" + count) as WaveHeadWidget;
			while (dino != null)
			{
				// Hit boxes are turned off, so the heads only display and do not take input.
				dino.SetHitBoxEnabled(false);
				_DinoHeads.Add(dino);

				count += 1;
				dino = _Parent.FindWidget("wave_head_" + count) as WaveHeadWidget;
			}

			Logger.Assert(_DinoHeads.Count > 0, "Could not find any wave display widgets named wave_head_x");
		}

        public void SetNewWave(GameComponents.DinoWave newWave)
        {
            _CurrentWave = newWave;
            UpdateWave();

            // This loop runs even when UpdateWave returned early, and then works on whatever types
            // the heads already hold.
            foreach (WaveHeadWidget w in _DinoHeads)
            {
                if (w.DinoType != string.Empty)
                {
                    w.StartParticle();
                }
            }
        }

        public void UpdateWave()
        {
            if (!Hud.Instance.IsElementEnabled(Hud.HUD_Elements.WaveCounter))
            {
                return;
            }

            List<string> unspawnedList = _CurrentWave.GetUnspawnedList();

            Logger.Assert(unspawnedList.Count <= _DinoHeads.Count, "There are not enough dino head widgets to display all the dinos in this wave!");

            int currWidget = 0;

            // Heads are filled in order. With unspawned [a, b] and four heads, heads 0 and 1 show
            // a and b, while heads 2 and 3 get an empty type but are not hidden here.
            foreach (WaveHeadWidget dinoHead in _DinoHeads)
            {
                if (currWidget < unspawnedList.Count)
                {
                    dinoHead.SetDinoType(unspawnedList[currWidget]);
                    dinoHead.ShowXModel(false);
                    dinoHead.Show();
                    ++currWidget;
                }
                else
                {
                    dinoHead.SetDinoType(string.Empty);
                }
            }
        }

        public void OnGroupFinished(GameComponents.DinoWave wave)
        {
            if (!Hud.Instance.IsElementEnabled(Hud.HUD_Elements.WaveCounter))
            {
                return;
            }

            List<string> unspawnedLeft = wave.GetUnspawnedList();

            Logger.Assert(unspawnedLeft.Count <= _DinoHeads.Count, "There are not enough dino head widgets to display all the dinos in this wave!");

            foreach (WaveHeadWidget dinoHead in _DinoHeads)
            {
                // Heads are matched by type, so two heads of the same type stay visible while any
                // dino of that type is unspawned and then hide together.
                if (dinoHead.DinoType != string.Empty && !unspawnedLeft.Contains(dinoHead.DinoType))
                {
                    dinoHead.Hide();
                }
            }
        }
	}
}
