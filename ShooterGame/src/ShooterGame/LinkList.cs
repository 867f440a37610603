/*
 * Intrusive, circular, doubly linked list in which the list and its entries share one node type. A
 * list is a sentinel node whose head is itself. Each entry points to its neighbours and to that
 * sentinel, and carries its payload in Owner. Inserting a node first unlinks it from any list, so
 * a node belongs to at most one list, and removal turns it back into a lone self-linked node.
 */
namespace ShooterGame
{
    /// <summary>
    /// LinkList specification
    /// </summary>
    public class LinkList<type>
    {
        private LinkList<type> head;
        private LinkList<type> next;
        private LinkList<type> prev;
        private type owner;

        /// <summary>
        /// A new node is an empty list: it links to itself and is its own head.
        /// </summary>
        public LinkList()
        {
            owner = default(type);
            head = this;
            next = this;
            prev = this;
        }

        /// <summary>
        /// Finalization clears: a head unlinks all its entries, while an entry unlinks only itself.
        /// </summary>
        ~LinkList()
        {
            clear();
        }

        public bool isListEmpty()
        {
            // The list is empty when the sentinel links back to itself.
            return head.next == head;
        }

        public bool inList()
        {
            // True for an entry in some list; false for a sentinel or a lone node.
            return head != this;
        }

        public int size()
        {
            LinkList<type> i;
            int size = 0;

            // Walks from the first entry back around to the sentinel, so the sentinel isn't
            // counted; an empty list gives 0.
            for( i = head.next; i != head; i = i.next )
            {
                ++size;
            }

            return (size);
        }

        public void clear()
        {
            if( head == this )
            {
                while( this.next != this )
                {
                    this.next.remove();
                }
            }
            else
            {
                remove();
            }
        }

        public void remove()
        {
            prev.next = next;
            next.prev = prev;
            next = this;
            prev = this;
            head = this;
        }

        public void insertBefore(LinkList<type> node)
        {
            // The node first leaves whatever list it was in. It is then spliced between this node
            // and this node's previous neighbour, and takes this node's head.
            node.remove();
            node.next = this;
            node.prev = prev;
            prev = node;
            node.prev.next = node;
            node.head = head;
        }

        public void insertAfter(LinkList<type> node)
        {
            node.remove();
            node.prev = this;
            node.next = next;
            next = node;
            node.next.prev = node;
            node.head = head;
        }

        public LinkList<type> End
        {
            // Returns the last entry, or null when the list is empty, because PrevNode hides the
            // sentinel. Setting it appends the node at the end.
            get { return head.PrevNode; }
            set { head.insertBefore(value); }
        }

        public LinkList<type> Front
        {
            // The getter returns the sentinel itself; setting puts the node directly after the
            // sentinel, at the front.
            get { return head; }
            set { head.insertAfter(value); }
        }

        public type Next
        {
            get
            {
                // Returns the neighbour's payload, or the default value at either end of the list.
                if( next == null || next == head )
                {
                    return default(type);
                }
                return next.owner;
            }
        }

        public type Prev
        {
            get
            {
                if( prev == null || prev == head )
                {
                    return default(type);
                }
                return prev.owner;
            }
        }

        public LinkList<type> NextNode
        {
            get
            {
                if( next == head )
                {
                    return null;
                }
                return next;
            }
        }

        public LinkList<type> PrevNode
        {
            get
            {
                if( prev == head )
                {
                    return null;
                }
                return prev;
            }
        }

        public type Owner
        {
            get { return owner; }
            set { owner = value; }
        }
    }
}
