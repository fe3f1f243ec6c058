/*
 * Turns a button into a card button that knows its CardInfo and raises its own click and touch
 * events. The events fire only when the press lands inside the widget, and the widget's normal
 * handling then follows. SetShowing expresses visibility as the disabled state.
 */
using AresInterop.Flow;

namespace BelneFen.Panels
{
    public delegate void CardClickDelegate(CardWidget aCardWidget);
    public delegate void CardTouchDelegate(CardWidget aCardWidget);
    
    /// <summary>
    /// Card widget has a handle on what Card it represents
    /// </summary>
    public class CardWidget : ButtonWidget
    {
        /// <summary>
        /// Raised before the base click handling, with this widget as the argument.
        /// </summary>
        public event CardClickDelegate ClickCallback;
        public event CardTouchDelegate TouchCallback;


        #region Properties

        /// <summary>
        /// Card this widget represents
        /// </summary>
        public CardInfo CardInfo { get; set; }

        /// <summary>
        /// CardInfo must be set before this or IsPowerup is read.
        /// </summary>
        public string CardID { get { return CardInfo.ID; } }

        public bool IsPowerup { get { return (CardInfo.Type == CardType.Power); } }

        #endregion

        public CardWidget(string asData, MenuPanel aParent)
            : base(asData, aParent)
        {
        }

        /// <summary>
        /// Hiding means disabling; the widget's own visibility is not changed here.
        /// </summary>
        public void SetShowing(bool aVisible)
        {
            SetDisabled(!aVisible);
        }
        
        public override void Enter()
        {
            base.Enter();
        }


        /// <summary>
        /// A click outside the widget returns false straight away, so neither the callback nor the
        /// base handling runs.
        /// </summary>
        public override bool OnLeftMouseClick(int x, int y)
        {
            // Check the mouse
            if (!IsMouseOver(x, y))
                return false;

            if (ClickCallback != null)
            {
                ClickCallback(this);
            }

            // After the callback, the base button still handles the click and decides the return
            // value.
            return base.OnLeftMouseClick(x, y);
        }

        /// <summary>
        /// Touch follows the same rule as a click, using the touch point in the same hit test.
        /// </summary>
        public override bool OnTouchBegan(int touchIndex, int x, int y)
        {
            // Check the mouse
            if (!IsMouseOver(x, y))
                return false;

            if (TouchCallback != null)
            {
                TouchCallback(this);
            }

            return base.OnTouchBegan(touchIndex, x, y);
        }
    }
}
