/*
 * Builds scrolling credits from the panel's "credits" JSON list and moves one node vertically by a
 * slider's position. Enter finds the slider and resets it to 0, creates the line widgets, then
 * reads the node's position and the optional range. Update advances the slider on its own until it
 * reaches the end or the user moves it, then maps the slider's percent to the node's Y. Link
 * entries become buttons whose names carry the link after "link_", and HandleWidgetPress opens
 * that link.
 */
using System;
using AresInterop;
using AresInterop.Flow;
using Microsoft.Xna.Framework;
using LitJson;

namespace BelneFen.Panels
{
    public class CreditsPanel : MenuPanel
    {
        public CreditsPanel(string aConfig)
            : base(aConfig)
        {
            _CreditsNode = "Credits_Pos";
            _ScrollSpeed = 50.0f;
            _MinPos = -80.0f;
            _MaxPos = 500.0f;
            _AutoScroll = true;

            _PanelData.SafeGet("credits_node", out _CreditsNode);
            _PanelData.SafeGet("scroll_speed", out _ScrollSpeed);
        }

        public override void Enter()
        {
            base.Enter();

            _ScrollBar = FindWidget("scroll_bar") as SliderWidget;
            _ScrollBar.SetSliderPercent(0.0f);

            // CreateCredits sets _MaxPos from the total line height. A "credits_range" entry read
            // afterwards replaces both ends, so the config range wins over the computed one.
            CreateCredits();

            _CreditsPos = GetNodeLocalPosition(_CreditsNode);

            if (_PanelData.Contains("credits_range"))
            {
                _MinPos = (Single)_PanelData["credits_range"][0];
                _MaxPos = (Single)_PanelData["credits_range"][1];
            }
        }

        public override void Update(float t, float dt)
        {
            base.Update(t, dt);

            if (_AutoScroll)
            {
                // Speed is in position units per second, turned into a slider fraction by the
                // scroll range; the default 50 crosses -80 to 500 in 11.6 seconds.
                Single percent = _ScrollBar.Percent + (dt * _ScrollSpeed) / (_MaxPos - _MinPos);
                if (percent >= 1.0f)
                {
                    percent = 1.0f;
                    _AutoScroll = false;
                }
                _ScrollBar.Percent = percent;
            }

            // Percent 0 maps to _MinPos and 1 to _MaxPos. With -80 to 500, a percent of 0.5 gives
            // Y = 210.
            Single yPos = (_MaxPos - _MinPos) * _ScrollBar.Percent + _MinPos;
            _CreditsPos.Y = yPos;
            SetNodePosition(_CreditsNode, _CreditsPos);
        }

        public void CreateCredits()
        {
            // Lines use a 10-unit step until a font_template entry sets the template's own
            // line_offset.
            Single lineOffset = 10.0f;
            String templateName = null;
            Single currentYPos = 0.0f;
            Int32 creditLineIndex = 0;
            foreach (JsonData entry in _PanelData["credits"])
            {
                if (entry.IsString)
                {
                    // Before any font_template entry, templateName is null, and concatenating null
                    // leaves just the folder prefix in the path.
                    ButtonWidget widget = CreateWidgetFromConfig("screens/credits_panel/font_templates/" + templateName, "credit_line_ " + creditLineIndex);

                    Vector3 newPos = widget.Position;
                    newPos.Y = currentYPos;
                    widget.Position = newPos;

                    widget.SetText((String)entry);
                    currentYPos -= lineOffset;
                    ++creditLineIndex;
                }
                else if (entry.IsArray)
                {
                    switch ((String)entry[0])
                    {
                        case "font_template":
                        {
                            templateName = (String)entry[1];
                            lineOffset = (Single)_PanelData["font_templates"][templateName]["line_offset"];
                        } break;
                        case "space":
                        {
                            currentYPos -= lineOffset;
                        } break;
                        case "double_space":
                        {
                            currentYPos -= lineOffset * 2.0f;
                        } break;
                        case "link":
                        {
                            String text = null;

                            // A three-element link entry is [link, target, text]. A two-element
                            // one shows the target as its own text.
                            if (entry.Count == 3)
                            {
                                text = (String)entry[2];
                            }
                            else
                            {
                                text = (String)entry[1];
                            }

                            // The button name carries entry[1], which HandleWidgetPress later
                            // strips back out to open.
                            ButtonWidget widget = CreateWidgetFromConfig("screens/credits_panel/font_templates/" + templateName, "link_" + entry[1]);

                            Vector3 newPos = widget.Position;
                            newPos.Y = currentYPos;
                            widget.Position = newPos;


                            widget.SetText(text);
                            currentYPos -= lineOffset;
                            ++creditLineIndex;
                        } break;
                    }
                }
            }

            // Lines go downward from 0, so the negated end position is the total height. For
            // example, 30 lines at 10 units end at -300, giving _MaxPos 300.
            _MaxPos = -currentYPos;
        }

        public override void HandleMessage(Message msg)
        {
            base.HandleMessage(msg);

            switch (msg.MessageType)
            {
                // Nothing sets _AutoScroll back to true after the constructor, so once the user
                // drags the slider, auto-scrolling stays off for this panel, including later Enter
                // calls.
                case "manual_slider_update": _AutoScroll = false; break;
            }
        }

        public override void HandleWidgetPress(String name, Int32 controllerNum, Int32 buttonNum)
        {
            if (name.StartsWith("link_"))
            {
                // Removes the 5 characters of "link_", leaving the target that CreateCredits put
                // in the name.
                String url = name.Remove(0, 5);
                AresPlatform.ClickLink(url);
            }
            else
            {
                switch (name)
                {
                    case "back_button":
                    {
                        GotoPrevScreen();
                    } break;
                }
            }
        }

        private SliderWidget _ScrollBar;
        private Vector3 _CreditsPos;

        private String _CreditsNode;
        private Single _ScrollSpeed;
        private Single _MinPos;
        private Single _MaxPos;

        private Boolean _AutoScroll;
    }
}
