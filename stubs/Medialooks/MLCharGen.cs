// Stand-in for the Medialooks character generator of the MPlatform SDK (MLCHARGENLib; not served
// by any registry): a graphics overlay plug-in of a renderer layer, so this is a plain stand-in with
// only the members the program uses. It keeps the items it is given (description, position, size,
// alpha, anchor, z-order, visibility, text props, named properties, groups, loaded compositions)
// and hands them back; nothing is drawn and no image data is made. Methods return 0. An item added
// from a text description (<text ... font-size='N'>text</text>) has those text props. Asking for the
// text props of an item without text, or the base props of an item never added, throws
// ArgumentException.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MLCHARGENLib
{
    /// <summary>
    /// Items and groups share one dictionary keyed by id, and a list keeps ids in first-add order
    /// for GetItemsCount and GetItem, so a group made by GroupAddItem is counted and listed like
    /// any item. The setters reach their item through Get, which makes a blank item for an unknown
    /// id, naming it item-N when the id is null or empty, while RemoveItem and ShowItem skip an
    /// unknown id. Adding again under a known id replaces the item but keeps its place in the
    /// order. Time, move, in and out arguments are never read, so each change lands at once.
    /// </summary>
    public enum eCG_Align
    {
        CG_ALIGN_RIGHT = 1,
        CG_ALIGN_BOTTOM = 2,
    }

    public struct tagPOINT
    {
        public int x;
        public int y;
    }

    public struct CG_TEXT_PROPS
    {
        public string bsTextString;
        public int nTextColor;
        public int nFontHeight;
        public int nOutlineColor;
        public double dblOutlineWidth;
    }

    public struct CG_ITEM_PROPS
    {
        public tagPOINT ptPos;
        public int bShowItem;
    }

    public interface CoMLCharGen
    {
        int AddNewItem(string bsItemDesc, double dblPosX, double dblPosY, int bMove, int bShow, ref string pbsItemID);
        int RemoveItem(string bsItemID, double dblTime);
        int ShowItem(string bsItemID, int bShow, double dblTime);
        int SetItemAlpha(string bsItemID, int nAlpha, double dblTime);
        int SetItemPos(string bsItemID, int nPosX, int nPosY, int bMove, double dblTime);
        int SetItemProperties(string bsItemID, string bsPropName, string bsValue, string bsChangeProps, double dblTime);
        int GetItemProperties(string bsItemID, string bsPropName, out string pbsValue);
        int GroupAddItem(string bsItemID, int nIndex, string bsProps, ref string pbsGroupID);
        int TextGetProps(string bsItemID, ref CG_TEXT_PROPS pTextProps);
        int CompositionsLoadAll(string bsDescription, int bReplace);
        int CompositionsDisplay(string bsCompositionID, string bsProps, int nFlags, double dblIn, double dblOut);
    }

    /// <summary>
    /// The character generator plug-in. Item ids left empty get one made up ("item-N").
    /// </summary>
    public class CoMLCharGenClass : CoMLCharGen
    {
        private sealed class Item
        {
            public string Description;
            public CG_ITEM_PROPS BaseProps;
            public CG_TEXT_PROPS? TextProps;
            public int Alpha = 255;
            public eCG_Align AlignX;
            public eCG_Align AlignY;
            public double Width;
            public double Height;
            public int ZOrder;
            public readonly Dictionary<string, string> Properties = new();
            public readonly List<string> Members = new();
        }

        private readonly object sync = new();
        private readonly List<string> order = new();
        private readonly Dictionary<string, Item> items = new();
        private readonly List<(string Description, int Replace)> compositions = new();
        private readonly Dictionary<string, string> displayed = new();
        private int nextId;

        public int AddNewItem(string bsItemDesc, double dblPosX, double dblPosY, int bMove, int bShow, ref string pbsItemID)
        {
            var item = NewItem(ref pbsItemID);
            item.Description = bsItemDesc;
            item.BaseProps.ptPos = new tagPOINT { x = (int)dblPosX, y = (int)dblPosY };
            item.BaseProps.bShowItem = bShow;
            var text = Regex.Match(bsItemDesc ?? string.Empty, @"^\s*<text\b([^>]*?)(?:/>|>(.*)</text>)\s*$", RegexOptions.Singleline);
            if (text.Success)
            {
                var fontSize = Regex.Match(text.Groups[1].Value, @"font-size='(\d+)");
                item.TextProps = new CG_TEXT_PROPS { bsTextString = text.Groups[2].Value, nFontHeight = fontSize.Success ? int.Parse(fontSize.Groups[1].Value) : 0 };
            }

            return 0;
        }

        public int AddNewTextItem(CG_TEXT_PROPS textProps, double dblPosX, double dblPosY, int bMove, int bShow, string bsItemID)
        {
            var item = NewItem(ref bsItemID);
            item.TextProps = textProps;
            item.BaseProps.ptPos = new tagPOINT { x = (int)dblPosX, y = (int)dblPosY };
            item.BaseProps.bShowItem = bShow;
            return 0;
        }

        /// <summary>Keeps an image item for the bitmap handle; the pixels are not read.</summary>
        public int AddImageByHandle(int hBitmap, double dblPosX, double dblPosY, int bMove, int bShow, ref string pbsItemID)
        {
            var item = NewItem(ref pbsItemID);
            item.Description = $"<image hbitmap='{hBitmap}'/>";
            item.BaseProps.ptPos = new tagPOINT { x = (int)dblPosX, y = (int)dblPosY };
            item.BaseProps.bShowItem = bShow;
            return 0;
        }

        public int RemoveItem(string bsItemID, double dblTime)
        {
            lock (sync)
            {
                items.Remove(bsItemID);
                order.Remove(bsItemID);
            }

            return 0;
        }

        public int ShowItem(string bsItemID, int bShow, double dblTime)
        {
            lock (sync)
            {
                if (items.TryGetValue(bsItemID, out var item))
                {
                    item.BaseProps.bShowItem = bShow;
                }
            }

            return 0;
        }

        public int SetItemAlpha(string bsItemID, int nAlpha, double dblTime)
        {
            lock (sync) Get(bsItemID).Alpha = nAlpha;
            return 0;
        }

        public int SetItemPos(string bsItemID, int nPosX, int nPosY, int bMove, double dblTime)
        {
            lock (sync) Get(bsItemID).BaseProps.ptPos = new tagPOINT { x = nPosX, y = nPosY };
            return 0;
        }

        public int SetItemSize(string bsItemID, double dblWidth, double dblHeight, int bMove, double dblTime)
        {
            lock (sync)
            {
                var item = Get(bsItemID);
                item.Width = dblWidth;
                item.Height = dblHeight;
            }

            return 0;
        }

        public int SetItemAnchorPos(string bsItemID, eCG_Align eAlignX, eCG_Align eAlignY)
        {
            lock (sync)
            {
                var item = Get(bsItemID);
                item.AlignX = eAlignX;
                item.AlignY = eAlignY;
            }

            return 0;
        }

        /// <summary>Keeps the value under the property name of the item (made when unknown).</summary>
        public int SetItemProperties(string bsItemID, string bsPropName, string bsValue, string bsChangeProps, double dblTime)
        {
            lock (sync) Get(bsItemID).Properties[bsPropName] = bsValue;
            return 0;
        }

        /// <summary>Gives the value last set under the property name, or null when none was.</summary>
        public int GetItemProperties(string bsItemID, string bsPropName, out string pbsValue)
        {
            pbsValue = null;
            lock (sync)
            {
                if (items.TryGetValue(bsItemID, out var item))
                {
                    item.Properties.TryGetValue(bsPropName, out pbsValue);
                }
            }

            return 0;
        }

        public int GetItemsCount(out int pnCount)
        {
            lock (sync) pnCount = order.Count;
            return 0;
        }

        public int GetItem(int nIndex, ref string pbsItemID)
        {
            lock (sync) pbsItemID = order[nIndex];
            return 0;
        }

        public int GetItemBaseProps(string bsItemID, out string pbsItemDesc, out CG_ITEM_PROPS pItemProps)
        {
            lock (sync)
            {
                var item = Existing(bsItemID);
                pbsItemDesc = item.Description;
                pItemProps = item.BaseProps;
            }

            return 0;
        }

        public int SetItemBaseProps(string bsItemID, ref CG_ITEM_PROPS pItemProps, double dblTime)
        {
            lock (sync) Get(bsItemID).BaseProps = pItemProps;
            return 0;
        }

        /// <summary>Gives the item's text props; an item without any throws ArgumentException.</summary>
        public int TextGetProps(string bsItemID, out CG_TEXT_PROPS pTextProps)
        {
            lock (sync)
            {
                pTextProps = Existing(bsItemID).TextProps
                    ?? throw new ArgumentException($"Item '{bsItemID}' has no text.");
            }

            return 0;
        }

        int CoMLCharGen.TextGetProps(string bsItemID, ref CG_TEXT_PROPS pTextProps)
        {
            return TextGetProps(bsItemID, out pTextProps);
        }

        public int TextSetProps(string bsItemID, ref CG_TEXT_PROPS pTextProps, int bUpdateSize, double dblTime)
        {
            lock (sync) Get(bsItemID).TextProps = pTextProps;
            return 0;
        }

        public int ChangeItemZOrder(string bsItemID, int nChange)
        {
            lock (sync) Get(bsItemID).ZOrder += nChange;
            return 0;
        }

        /// <summary>Adds the item to the group (the group is made when unknown) and gives the group id back.</summary>
        public int GroupAddItem(string bsItemID, int nIndex, string bsProps, ref string pbsGroupID)
        {
            lock (sync)
            {
                var group = NewOrExisting(ref pbsGroupID);
                if (!group.Members.Contains(bsItemID))
                {
                    group.Members.Add(bsItemID);
                }
            }

            return 0;
        }

        public int CompositionsLoadAll(string bsDescription, int bReplace)
        {
            lock (sync) compositions.Add((bsDescription, bReplace));
            return 0;
        }

        public int CompositionsDisplay(string bsCompositionID, string bsProps, int nFlags, double dblIn, double dblOut)
        {
            lock (sync) displayed[bsCompositionID] = bsProps;
            return 0;
        }

        private Item NewItem(ref string id)
        {
            lock (sync)
            {
                var item = new Item();
                if (string.IsNullOrEmpty(id))
                {
                    id = $"item-{nextId++}";
                }

                if (!items.ContainsKey(id))
                {
                    order.Add(id);
                }

                items[id] = item;
                return item;
            }
        }

        private Item NewOrExisting(ref string id)
        {
            if (!string.IsNullOrEmpty(id) && items.TryGetValue(id, out var item))
            {
                return item;
            }

            return NewItem(ref id);
        }

        private Item Get(string id)
        {
            return NewOrExisting(ref id);
        }

        private Item Existing(string id)
        {
            return id != null && items.TryGetValue(id, out var item)
                ? item
                : throw new ArgumentException($"No item '{id}'.");
        }
    }
}
