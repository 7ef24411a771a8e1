/*
 * A selectable pick-list entry that pairs an underlying value with display text; its identity
 * comes from that value alone.
 */
namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    ///     An item that can be selected within a pick list.
    /// </summary>
    public class PickListItem
    {
        public PickListItem(object item, string displayName)
        {
            Item = item;
            DisplayName = displayName;
            // Items start selectable; only subclasses can change this through the protected
            // setter.
            IsSelectable = true;
        }

        public string Description { get; set; }

        public string DisplayName { get; }

        public bool IsSelectable { get; protected set; }

        public object Item { get; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals((PickListItem) obj);
        }

        public override int GetHashCode()
        {
            return Item?.GetHashCode() ?? 0;
        }

        protected bool Equals(PickListItem other)
        {
            // Only Item is compared, using object.Equals, so two null items match. Items with
            // different display names but the same Item are equal, consistent with the hash
            // falling back to 0 for null.
            return Equals(Item, other.Item);
        }
    }
}
