using System.Collections;


namespace FenveNor.CollectionModel
{
    /// <summary>
    /// Typed wrapper over CollectionBase. The values are stored boxed in the inner list, so each
    /// add boxes and each typed read unboxes.
    /// </summary>
    public class DoubleCollection : CollectionBase
    {
        #region Constructors ////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Initializes a new empty instance of the DoubleCollection class.
        /// </summary>
        public DoubleCollection()
        {
            // empty
        }


        /// <summary>
        /// Initializes a new instance of the DoubleCollection class, containing elements
        /// copied from an array.
        /// </summary>
        /// <param name="items">
        /// The array whose elements are to be added to the new DoubleCollection.
        /// </param>
        public DoubleCollection( double[] items )
        {
            // items must not be null, because the foreach in AddRange throws on a null array.
            this.AddRange( items );
        }


        /// <summary>
        /// Initializes a new instance of the DoubleCollection class, containing elements
        /// copied from another instance of DoubleCollection
        /// </summary>
        /// <param name="items">
        /// The DoubleCollection whose elements are to be added to the new DoubleCollection.
        /// </param>
        public DoubleCollection( DoubleCollection items )
        {
            this.AddRange( items );
        }

        #endregion //////////////////////////////////////////////////////////////////////////////////


        #region Operations (type-specific) //////////////////////////////////////////////////////////

        /// <summary>
        /// Adds the elements of a double array to the end of the DoubleCollection.
        /// </summary>
        /// <param name="items">
        /// The array whose elements are to be added to the end of the DoubleCollection.
        /// </param>
        public virtual void AddRange( double[] items )
        {
            // An empty array adds nothing.
            foreach ( double item in items )
            {
                // Goes through List rather than InnerList, so CollectionBase's OnInsert and
                // OnValidate hooks run for each item.
                this.List.Add( item );
            }
        }

        /// <summary>
        /// Adds the elements of another DoubleCollection to the end of the DoubleCollection.
        /// </summary>
        /// <param name="items">
        /// The DoubleCollection whose elements are to be added to the end of the DoubleCollection.
        /// </param>
        public virtual void AddRange( DoubleCollection items )
        {
            // Passing this same collection throws, because the list changes while its own
            // enumerator is running.
            foreach ( double item in items )
            {
                this.List.Add( item );
            }
        }


        /// <summary>
        /// Adds an instance of type double to the end of this DoubleCollection.
        /// </summary>
        /// <param name="value">
        /// The instance of type double to be added to the end of this DoubleCollection.
        /// </param>
        public virtual void Add( double value )
        {
            this.List.Add( value );
        }

        /// <summary>
        /// Determines whether a specfic double value is in this DoubleCollection.
        /// </summary>
        /// <param name="value">
        /// The double value to locate in this DoubleCollection.
        /// </param>
        /// <returns>
        /// true if value is found in this DoubleCollection; 
        /// false otherwise.
        /// </returns>
        public virtual bool Contains( double value )
        {
            // Compares boxed doubles with Equals, so matching is exact. NaN matches NaN, 0.0
            // matches -0.0, and 0.1 + 0.2 does not match 0.3.
            return this.List.Contains( value );
        }

        /// <summary>
        /// Return the zero-based index of the first occurrence of a specific double value
        /// in this DoubleCollection
        /// </summary>
        /// <param name="value">
        /// The double value to locate in the DoubleCollection.
        /// </param>
        /// <returns>
        /// The zero-based index of the first occurrence of the double value if found;
        /// -1 otherwise.
        /// </returns>
        public virtual int IndexOf( double value )
        {
            return this.List.IndexOf( value );
        }


        /// <summary>
        /// Inserts an element into the DoubleCollection at the specified index
        /// </summary>
        /// <param name="index">
        /// The index at which the double is to be inserted.
        /// </param>
        /// <param name="value">
        /// The double to insert. 
        /// </param>
        public virtual void Insert( int index, double value )
        {
            // index may equal Count, which appends; anything outside 0..Count throws
            // ArgumentOutOfRangeException.
            this.List.Insert( index, value );
        }

        /// <summary>
        /// Gets or sets the double at the given index in this DoubleCollection.
        /// </summary>
        public virtual double this[ int index ]
        {
            get
            {
                // The unboxing cast throws InvalidCastException if a non-double was added through
                // the collection's IList interface.
                return (double) this.List[ index ];
            }
            set
            {
                this.List[ index ] = value;
            }
        }

        /// <summary>
        /// Removes the first occurrence of a specific double from this DoubleCollection.
        /// </summary>
        /// <param name="value">
        /// The double value to remove from this DoubleCollection.
        /// </param>
        public virtual void Remove( double value )
        {
            // Only the first occurrence is removed. CollectionBase throws ArgumentException when
            // the value is not present.
            this.List.Remove( value );
        }

        #endregion //////////////////////////////////////////////////////////////////////////////////


        #region Enumerator //////////////////////////////////////////////////////////////////////////
        
        /// <summary>
        /// Type-specific enumeration class, used by DoubleCollection.GetEnumerator.
        /// </summary>
        public class Enumerator : IEnumerator 
        {
            private IEnumerator wrapped;

            public Enumerator( DoubleCollection collection )
            {
                // The cast picks CollectionBase's enumerator, because calling the hiding
                // GetEnumerator here would recurse back into this constructor.
                this.wrapped = ((CollectionBase)collection).GetEnumerator();
            }

            public double Current
            {
                get { return (double) ( this.wrapped.Current ); }
            }

            object IEnumerator.Current
            {
                // The untyped Current still hands back a boxed double, so the non-generic foreach
                // sees the same values.
                get { return (double) ( this.wrapped.Current ); }
            }

            public bool MoveNext()
            {
                return this.wrapped.MoveNext();
            }

            public void Reset()
            {
                this.wrapped.Reset();
            }
        }


        /// <summary>
        /// Returns an enumerator that can iterate through the elements of this DoubleCollection.
        /// </summary>
        /// <returns>
        /// An object that implements System.Collections.IEnumerator.        
        /// </returns>
        public virtual new DoubleCollection.Enumerator GetEnumerator()
        {
            // new hides the base method, so foreach over a DoubleCollection variable yields typed
            // doubles, while a CollectionBase reference gets the base enumerator.
            return new DoubleCollection.Enumerator( this );
        }

        #endregion
    }
}
