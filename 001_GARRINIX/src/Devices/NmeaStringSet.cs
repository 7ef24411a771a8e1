using System;
using System.Collections.Generic;
using GARRINIX.Nmea;

namespace GARRINIX.Devices
{
    /// <summary>
    /// An NMEA string set.
    /// </summary>
    public class NmeaStringSet
    {
        #region Fields

        /// <summary>
        /// The _gsa.
        /// </summary>
        private readonly List<NmeaStringGsa> _gsa;

        /// <summary>
        /// The _gsv.
        /// </summary>
        private readonly List<NmeaStringGsv> _gsv;

        /// <summary>
        /// The gsa receive time
        /// </summary>
        private DateTime _gsaReceiveTime;

        /// <summary>
        /// The gsv receive time
        /// </summary>
        private DateTime _gsvReceiveTime;

        /// <summary>
        /// The _other.
        /// </summary>
        private Dictionary<Tuple<string, string>, List<Tuple<NmeaString, DateTime>>> _other;

        /// <summary>
        /// The _parsed strings.
        /// </summary>
        private readonly Dictionary<Tuple<string, string>, Tuple<NmeaString, DateTime>> _parsedStrings =
            new Dictionary<Tuple<string, string>, Tuple<NmeaString, DateTime>>();

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="NmeaStringSet"/> class.
        /// </summary>
        public NmeaStringSet()
        {
            this._gsa = new List<NmeaStringGsa>();
            this._gsv = new List<NmeaStringGsv>();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the all strings.
        /// </summary>
        public IEnumerable<string> AllStrings
        {
            get
            {
                var strings = new List<string>();
                // Order follows dictionary enumeration, not receive time.
                foreach (Tuple<NmeaString, DateTime> item in this._parsedStrings.Values)
                {
                    strings.Add(item.Item1.ToString());
                }

                if (_other != null)
                {
                    foreach (var vals in _other.Values)
                    {
                        foreach (var val in vals)
                        {
                            strings.Add(val.Item1.ToString());
                        }
                    }
                }

                return strings;
            }
        }

        /// <summary>
        /// Gets the gbs.
        /// </summary>
        public NmeaStringGbs Gbs
        {
            get
            {
                return this.Get<NmeaStringGbs>();
            }
        }

        /// <summary>
        /// Gets the gga.
        /// </summary>
        public NmeaStringGga Gga
        {
            get
            {
                return this.Get<NmeaStringGga>();
            }
        }

        /// <summary>
        /// Gets the gll.
        /// </summary>
        public NmeaStringGll Gll
        {
            get
            {
                return this.Get<NmeaStringGll>();
            }
        }

        /// <summary>
        /// Gets the gsa.
        /// </summary>
        public IReadOnlyList<NmeaStringGsa> Gsa
        {
            get
            {
                return _gsa;
            }
        }

        /// <summary>
        /// Gets the gst.
        /// </summary>
        public NmeaStringGst Gst
        {
            get
            {
                return this.Get<NmeaStringGst>();
            }
        }

        /// <summary>
        /// Gets the gsv.
        /// </summary>
        public IReadOnlyList<NmeaStringGsv> Gsv
        {
            get
            {
                return _gsv;
            }
        }

        /// <summary>
        /// Gets the other.
        /// </summary>
        public IReadOnlyList<NmeaString> Other
        {
            get
            {
                var items = new List<NmeaString>();
                if (_other != null)
                {
                    foreach (var list in _other.Values)
                    {
                        foreach (var item in list)
                        {
                            items.Add(item.Item1);
                        }
                    }
                }

                return items;
            }
        }

        /// <summary>
        /// Gets or sets the receive time.
        /// </summary>
        public DateTime? ReceiveTime { get; set; }

        /// <summary>
        /// Gets the rmc.
        /// </summary>
        public NmeaStringRmc Rmc
        {
            get
            {
                return this.Get<NmeaStringRmc>();
            }
        }

        /// <summary>
        /// Gets the rre.
        /// </summary>
        public NmeaStringRre Rre
        {
            get
            {
                return this.Get<NmeaStringRre>();
            }
        }

        /// <summary>
        /// Gets or sets the time stamp.
        /// </summary>
        public DateTime? TimeStamp { get; set; }

        /// <summary>
        /// Gets the vtg.
        /// </summary>
        public NmeaStringVtg Vtg
        {
            get
            {
                return this.Get<NmeaStringVtg>();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The combine.
        /// </summary>
        /// <param name="incoming">
        /// The incoming.
        /// </param>
        /// <param name="existing">
        /// The existing.
        /// </param>
        /// <returns>
        /// The Dictionary object.
        /// </returns>
        private static Dictionary<Tuple<string, string>, Tuple<NmeaString, DateTime>> Combine(
            Dictionary<Tuple<string, string>, Tuple<NmeaString, DateTime>> incoming, 
            Dictionary<Tuple<string, string>, Tuple<NmeaString, DateTime>> existing)
        {
            if (incoming != null)
            {
                if (existing == null)
                {
                    existing = new Dictionary<Tuple<string, string>, Tuple<NmeaString, DateTime>>(incoming);
                }
                else
                {
                    foreach (var nmea in incoming.Values)
                    {
                        // The key is rebuilt from the sentence, so an incoming entry replaces the
                        // existing one for the same message and talker.
                        var key = new Tuple<string, string>(nmea.Item1.Message, nmea.Item1.Talker);
                        if (existing.ContainsKey(key))
                        {
                            existing[key] = nmea;
                        }
                        else
                        {
                            existing.Add(key, nmea);
                        }
                    }
                }

                // Staleness is checked after merging, so an incoming entry older than 2 seconds is
                // dropped straight away.
                RemoveStaleKeys(existing);
            }
            else if (existing != null)
            {
                RemoveStaleKeys(existing);
            }

            return existing;
        }

        /// <summary>
        /// The combine.
        /// </summary>
        /// <param name="incoming">
        /// The incoming.
        /// </param>
        /// <param name="existing">
        /// The existing.
        /// </param>
        /// <returns>
        /// The Dictionary object.
        /// </returns>
        private static Dictionary<Tuple<string, string>, List<Tuple<NmeaString, DateTime>>> Combine(
            Dictionary<Tuple<string, string>, List<Tuple<NmeaString, DateTime>>> incoming, 
            Dictionary<Tuple<string, string>, List<Tuple<NmeaString, DateTime>>> existing)
        {
            if (incoming != null)
            {
                if (existing == null)
                {
                    existing = new Dictionary<Tuple<string, string>, List<Tuple<NmeaString, DateTime>>>();
                }

                foreach (List<Tuple<NmeaString, DateTime>> values in incoming.Values)
                {
                    foreach (var val in values)
                    {
                        var key = new Tuple<string, string>(val.Item1.Message, val.Item1.Talker);
                        if (existing.ContainsKey(key))
                        {
                            // The whole incoming list replaces the existing list for that key; the
                            // same list instance is then shared with the incoming set.
                            if (values.Count > 0)
                            {
                                existing[key] = values;
                            }
                        }
                        else
                        {
                            existing.Add(key, values);
                        }
                    }
                }

                RemoveStaleKeys(existing);
            }
            else if (existing != null)
            {
                RemoveStaleKeys(existing);
            }

            return existing;
        }

        /// <summary>
        /// The is stale.
        /// </summary>
        /// <param name="utcTime">
        /// The time.
        /// </param>
        /// <returns>
        /// The is stale (if older than 2 seconds).
        /// </returns>
        private static bool IsStale(DateTime? utcTime)
        {
            // A missing time never counts as stale. Example: a time 2.5 s before now is stale, one
            // 1.9 s before now is not.
            if (!utcTime.HasValue)
            {
                return false;
            }

            if ((DateTime.UtcNow - utcTime.Value).TotalSeconds > 2.0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the stale keys.
        /// </summary>
        /// <param name="other">
        /// The other.
        /// </param>
        private static void RemoveStaleKeys(Dictionary<Tuple<string, string>, Tuple<NmeaString, DateTime>> other)
        {
            var remove = new List<Tuple<string, string>>();
            foreach (var pair in other)
            {
                if (IsStale(pair.Value.Item2))
                {
                    // remove
                    remove.Add(pair.Key);
                }
            }

            foreach (var item in remove)
            {
                other.Remove(item);
            }
        }

        /// <summary>
        /// Removes the stale keys.
        /// </summary>
        /// <param name="other">
        /// The other.
        /// </param>
        private static void RemoveStaleKeys(Dictionary<Tuple<string, string>, List<Tuple<NmeaString, DateTime>>> other)
        {
            var remove = new List<Tuple<string, string>>();
            foreach (var pair in other)
            {
                // A key is removed as soon as any one of its entries is stale, taking its fresh
                // entries with it; one key may be added more than once, and Remove tolerates the
                // repeat.
                foreach (var val in pair.Value)
                {
                    if (IsStale(val.Item2))
                    {
                        // remove
                        remove.Add(pair.Key);
                    }
                }
            }

            foreach (var item in remove)
            {
                other.Remove(item);
            }
        }

        /// <summary>
        /// Adds the specified nmea.
        /// </summary>
        /// <param name="nmea">
        /// The nmea.
        /// </param>
        /// <param name="receiveTime">
        /// The receive Time.
        /// </param>
        public void Add(NmeaString nmea, DateTime? receiveTime = null)
        {
            // GSV and GSA come in multi-sentence groups, so they go to lists, not to the
            // single-latest dictionary.
            var gsv = nmea as NmeaStringGsv;
            if (gsv != null)
            {
                AddGsv(gsv, receiveTime);
                return;
            }

            var gsa = nmea as NmeaStringGsa;
            if (gsa != null)
            {
                AddGsa(gsa, receiveTime);
                return;
            }

            var key = new Tuple<string, string>(nmea.Message, nmea.Talker);
            if (_parsedStrings.ContainsKey(key))
            {
                // key found
                _parsedStrings[key] = new Tuple<NmeaString, DateTime>(nmea, receiveTime ?? DateTime.UtcNow);
            }
            else
            {
                // key NOT found
                _parsedStrings.Add(key, new Tuple<NmeaString, DateTime>(nmea, receiveTime ?? DateTime.UtcNow));
            }
        }

        /// <summary>
        /// The add gsa.
        /// </summary>
        /// <param name="gsa">
        /// The gsa.
        /// </param>
        /// <param name="receiveTime">
        /// The receive time.
        /// </param>
        public void AddGsa(NmeaStringGsa gsa, DateTime? receiveTime = null)
        {
            _gsa.Add(gsa);
            _gsaReceiveTime = receiveTime ?? DateTime.UtcNow;
        }

        /// <summary>
        /// Adds the GSV.
        /// </summary>
        /// <param name="gsv">
        /// The GSV.
        /// </param>
        /// <param name="receiveTime">
        /// The receive time.
        /// </param>
        public void AddGsv(NmeaStringGsv gsv, DateTime? receiveTime = null)
        {
            _gsv.Add(gsv);
            _gsvReceiveTime = receiveTime ?? DateTime.UtcNow;
        }

        /// <summary>
        /// Adds the other.
        /// </summary>
        /// <param name="other">
        /// The other.
        /// </param>
        /// <param name="receiveTime">
        /// The receive Time.
        /// </param>
        public void AddOther(NmeaString other, DateTime? receiveTime = null)
        {
            if (_other == null)
            {
                // The dictionary is created before the null check, so even a null call makes Other
                // and AllStrings walk an empty dictionary.
                _other = new Dictionary<Tuple<string, string>, List<Tuple<NmeaString, DateTime>>>();
            }

            if (other == null)
            {
                return;
            }

            var key = new Tuple<string, string>(other.Message, other.Talker);
            if (_other.ContainsKey(key))
            {
                _other[key].Add(new Tuple<NmeaString, DateTime>(other, receiveTime ?? DateTime.UtcNow));
            }
            else
            {
                _other.Add(
                    key,
                    new List<Tuple<NmeaString, DateTime>>
                        { new Tuple<NmeaString, DateTime>(other, receiveTime ?? DateTime.UtcNow) });
            }
        }

        /// <summary>
        /// The clear.
        /// </summary>
        public void Clear()
        {
            this.ReceiveTime = null;
            this.TimeStamp = null;
            this._parsedStrings.Clear();
            this._other = null;
            this._gsa.Clear();
            this._gsv.Clear();
        }

        /// <summary>
        /// Clears the GSA.
        /// </summary>
        public void ClearGsa()
        {
            this._gsa.Clear();
            // Setting the time 2 seconds back makes the next staleness check clear GSA that is
            // added later without a fresh time.
            this._gsaReceiveTime = DateTime.UtcNow.Subtract(TimeSpan.FromSeconds(2.0));
        }

        /// <summary>
        /// Clears the GSV.
        /// </summary>
        public void ClearGsv()
        {
            this._gsv.Clear();
            this._gsvReceiveTime = DateTime.UtcNow.Subtract(TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Combines the specified string set.
        /// </summary>
        /// <param name="stringSet">
        /// The string set.
        /// </param>
        public void Combine(NmeaStringSet stringSet)
        {
            // A null set still ages out stale entries but leaves GSA and GSV unchanged.
            if (stringSet == null)
            {
                if (_other != null)
                {
                    RemoveStaleKeys(_other);
                }

                RemoveStaleKeys(_parsedStrings);
                return;
            }

            _other = Combine(stringSet._other, _other);
            // The return value is not needed here because the existing dictionary is never null
            // and is modified in place.
            Combine(stringSet._parsedStrings, _parsedStrings);

            // A non-empty incoming group replaces the stored group whole, so sentences from two
            // different epochs never mix.
            if (stringSet._gsv.Count > 0)
            {
                _gsv.Clear();
                _gsvReceiveTime = stringSet._gsvReceiveTime;
                foreach (var gsv in stringSet._gsv)
                {
                    _gsv.Add(gsv);
                }
            }
            else if (IsStale(_gsvReceiveTime))
            {
                _gsv.Clear();
            }

            if (stringSet._gsa.Count > 0)
            {
                _gsa.Clear();
                _gsaReceiveTime = stringSet._gsaReceiveTime;
                foreach (var gsa in stringSet._gsa)
                {
                    _gsa.Add(gsa);
                }
            }
            else if (IsStale(_gsaReceiveTime))
            {
                _gsa.Clear();
            }

            // Only moves forward: an older incoming time never overwrites a newer one.
            if (ReceiveTime == null || ReceiveTime < stringSet.ReceiveTime)
            {
                ReceiveTime = stringSet.ReceiveTime;
            }

            if (TimeStamp == null || TimeStamp < stringSet.TimeStamp)
            {
                TimeStamp = stringSet.TimeStamp;
            }
        }

        /// <summary>
        /// The get.
        /// </summary>
        /// <typeparam name="T">
        /// The type of object
        /// </typeparam>
        /// <returns>
        /// The T object.
        /// </returns>
        public T Get<T>() where T : NmeaString
        {
            // Matches the exact runtime type, so a subclass of T is not returned; the first match
            // in enumeration order wins.
            foreach (Tuple<NmeaString, DateTime> item in this._parsedStrings.Values)
            {
                if (item.Item1.GetType() == typeof(T))
                {
                    return (T)item.Item1;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes the stale keys.
        /// </summary>
        public void RemoveStaleKeys()
        {
            if (_other != null)
            {
                RemoveStaleKeys(_other);
            }

            RemoveStaleKeys(_parsedStrings);

            if (IsStale(_gsaReceiveTime))
            {
                _gsa.Clear();
            }

            if (IsStale(_gsvReceiveTime))
            {
                _gsv.Clear();
            }
        }

        #endregion
    }
}
