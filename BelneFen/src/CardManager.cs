/*
 * Loads every card definition from the config's entities/cards section into one ordered catalog
 * and answers lookups by index, by ID and by card-type range. Init builds the single shared
 * instance once. SetupCardData appends tower cards, then power cards, then misc cards, and records
 * the catalog index where powers and misc begin. CardTypeRange turns those two indices into index
 * ranges, so every range it returns depends on that append order.
 */
using System;
using System.Collections.Generic;
using AresInterop;
using LitJson;
using Microsoft.Xna.Framework;

namespace BelneFen
{
	public class CardManager
	{
		/// <summary>
		/// Null until Init runs. Instance returns it even while it is null and only logs a warning.
		/// </summary>
		private static CardManager s_Instance;

		private string _CardMeshName;

		private List<CardInfo> _CardCatalog = new List<CardInfo>();
		/// <summary>
		/// Index of the first power card, which equals the number of towers. It stays -1 until
		/// SetupCardData runs.
		/// </summary>
		private int _PowerStartIndex = -1;
		private int _MiscStartIndex = -1;


		/// <summary>
		/// Holds all ones until SetupCardData passes it to Json.ReadVector4.
		/// </summary>
		private Vector4 _DisabledCardColor = Vector4.One;

		private CardManager()
		{
		}

		public static CardManager Instance
		{
			get
			{
				if ( s_Instance == null )
				{
					Logger.Warn( "ERROR: Attempting to get instance of LevelState before it has been initialized!" );
				}

				return s_Instance;
			}
		}

		/// <summary>
		/// Widget style of a card in a hand when the panel's card_hand names no card_style.
		/// </summary>
		public const string CardWidgetStyle = "card_widget";

		public int NumCards { get { return _CardCatalog.Count; } }

		public string CardMeshName { get { return _CardMeshName; } }
		public Vector4 DisabledCardColor { get { return _DisabledCardColor; } }

		public static void Init()
		{
			// Repeated calls keep the first instance, so the catalog is never loaded twice.
			if ( s_Instance != null )
			{
				return;
			}

			s_Instance = new CardManager();
			s_Instance.SetupCardData();
		}

		private void SetupCardData()
		{
			LitJson.JsonData cardData = Config.Instance[ "entities" ][ "cards" ];
			LitJson.JsonData cardMat = null;
			// The mesh name is kept only when the key exists and holds a string; otherwise
			// CardMeshName stays null.
			if ( cardData.SafeGet( "card_mesh_name", ref cardMat ) && cardMat.IsString)
			{
				_CardMeshName = (String)cardMat;
			}
			Json.ReadVector4( cardData, "disabled_card_color", ref _DisabledCardColor );

			LitJson.JsonData towers = Config.Instance[ "entities" ][ "cards" ][ "towers" ];
			if ( towers != null && towers.IsArray )
			{
				for ( int i = 0; i < towers.Count; i++ )
				{
					CardInfo info = new CardInfo( CardType.Tower, towers[ i ] );
					_CardCatalog.Add( info );
				}
			}

			// Taken after towers and before powers: with 4 towers and 3 powers, towers fill 0-3,
			// this becomes 4, and _MiscStartIndex becomes 7.
			_PowerStartIndex = _CardCatalog.Count;

			LitJson.JsonData powers = Config.Instance[ "entities" ][ "cards" ][ "powers" ];
			if ( powers != null && powers.IsArray )
			{
				for ( int i = 0; i < powers.Count; i++ )
				{
					CardInfo info = new CardInfo( CardType.Power, powers[ i ] );
					_CardCatalog.Add( info );
				}
			}

			_MiscStartIndex = _CardCatalog.Count;

			LitJson.JsonData extras = Config.Instance[ "entities" ][ "cards" ][ "misc" ];
			if ( extras != null && extras.IsArray )
			{
				for ( int i = 0; i < extras.Count; i++ )
				{
					CardInfo info = new CardInfo( CardType.Misc, extras[ i ] );
					_CardCatalog.Add( info );
				}
			}
		}

		/// <summary>
		/// An out-of-range index, including a negative one, returns null instead of throwing.
		/// </summary>
		public CardInfo GetCard( int index )
		{
			if ( index < 0 || index >= _CardCatalog.Count )
			{
				return null;
			}

			return _CardCatalog[ index ];
		}

		/// <summary>
		/// An unknown ID makes GetCardByID return null, and IndexOf of null gives -1 because every
		/// catalog entry is a constructed CardInfo.
		/// </summary>
		public int GetCardIndex( string identifier )
		{
			return _CardCatalog.IndexOf( GetCardByID(identifier) );
		}

		/// <summary>
		/// This is a linear scan, so when IDs repeat, the earliest card in catalog order wins.
		/// </summary>
		public CardInfo GetCardByID( string identifier )
		{
			for ( int i = 0; i < _CardCatalog.Count; i++ )
			{
				if ( _CardCatalog[ i ].ID == identifier )
				{
					return _CardCatalog[ i ];
				}
			}

			return null;
		}

		/// <summary>
		/// Both bounds are inclusive. An empty block yields Y = X - 1; for example, with no towers,
		/// Tower gives (0, -1). AllUsable spans towers and powers. Any other type returns
		/// Point.Zero.
		/// </summary>
		public Point CardTypeRange( CardType type )
		{
			Point retVal = Point.Zero;

			switch( type )
			{
			case CardType.Tower:
				{
					retVal.X = 0;
					retVal.Y = _PowerStartIndex - 1;
					break;
				}
			case CardType.Power:
				{
					retVal.X = _PowerStartIndex;
					retVal.Y = _MiscStartIndex - 1;
					break;
				}
			case CardType.AllUsable:
				{
					retVal.X = 0;
					retVal.Y = _MiscStartIndex - 1;
					break;
				}
			case CardType.Misc:
				{
					retVal.X = _MiscStartIndex;
					retVal.Y = _CardCatalog.Count - 1;
					break;
				}
			case CardType.All:
				{
					retVal.X = 0;
					retVal.Y = _CardCatalog.Count - 1;
					break;
				}
			}

			return retVal;
		}
	}
}
