namespace IxdeVio
{
    /// <summary>Result of starting a drag on a hotbar slot. ItemId is the item or skill id;
    /// SourceSlotIndex is the 0-based hotbar index.</summary>
    public sealed class HotbarDragPayload
    {
        public readonly HotbarDragKind Kind;
        public readonly int ItemId;
        public readonly int SourceSlotIndex;

        public HotbarDragPayload(HotbarDragKind kind, int itemId, int sourceSlotIndex)
        {
            Kind = kind;
            ItemId = itemId;
            SourceSlotIndex = sourceSlotIndex;
        }
    }
}
