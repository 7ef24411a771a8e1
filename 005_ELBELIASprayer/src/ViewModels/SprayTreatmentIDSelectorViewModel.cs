/*
 * Lightbox view model that lists treatment identifiers from map storage and lets the user pick
 * exactly one. Loading the lightbox calls Initialize, which preselects the message's TreatmentId.
 * Initialize builds the list on a background task and assigns it to AvailableIds, whose setter
 * hooks each item's Selected event. A selection then clears the other items, and the OK command
 * becomes enabled once an item is selected. OK writes the chosen item back to the lightbox message
 * and closes with an OK result. IdentifierViewModel wraps each identifier with a selection flag
 * and a select command, and compares items by their identifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Sprayer.Settings;
using ELBELIA.Sprayer.Views;
using JS.Common;
using JS.Common.Logging;
using Mvvm.Overlay;
using Mvvm.Overlay.Lightboxes;

namespace ELBELIA.Sprayer.ViewModels
{
    /// <summary>
    ///     Selects the treatment ID used for variable rate spraying.  Only one ID can be selected at a time.
    /// </summary>
    public class SprayTreatmentIDSelectorViewModel : LightboxViewModel<TreatmentIDSelectorMessage>
    {
        /// <summary>
        /// Sample data is set only in design mode. Otherwise storage and logger stay null, so only
        /// the two-argument constructor can load ids.
        /// </summary>
        public SprayTreatmentIDSelectorViewModel()
        {
            if (IsInDesignMode) // for the designer because this constructor is required anyway
            {
                AvailableIds = new List<IdentifierViewModel>
                               {
                                   IdentifierViewModel.DefaultNone,
                                   new IdentifierViewModel(new Identifier("Sample Spacing", DataType.Double))
                               };
            }
        }


        public SprayTreatmentIDSelectorViewModel(IMapStorageAccess storageAccess, ILogger logger)
        {
            _storageAccess = storageAccess;
            _logger = logger;
        }


        public IList<IdentifierViewModel> AvailableIds
        {
            get
            {
                return _availableIds;
            }
            // Handlers are detached from the old items before the list is replaced, so items from
            // a previous list no longer clear selections in the new one.
            set
            {
                if (_availableIds != null)
                {
                    foreach (var availableId in _availableIds)
                    {
                        availableId.Selected -= WhenIdSelected;
                    }
                }

                _availableIds = value;
                RaisePropertyChanged(nameof(AvailableIds));

                if (_availableIds != null)
                {
                    foreach (var availableId in _availableIds)
                    {
                        availableId.Selected += WhenIdSelected;
                    }
                }
            }
        }


        /// <summary>
        /// Created on first use. CanSelectOk enables it only while an item is selected.
        /// </summary>
        public ICommand OkCommand => _okCommand ?? (_okCommand = new RelayCommand(SelectOk, CanSelectOk));


        /// <summary>
        /// Computed on every read, so Initialize raises the change notification for it by hand.
        /// </summary>
        public IdentifierViewModel Selected => AvailableIds?.FirstOrDefault(i => i.IsSelected);


        /// <summary>
        /// Because this method is async void, exceptions from the background task are caught here
        /// and logged as a warning instead of reaching the caller.
        /// </summary>
        public async void Initialize(string selectedIdName = null)
        {
            var msg = ProgressOverlayMessage.Show();

            try
            {
            await Task.Run(() =>
                           {
                               var ids = GetAvailableTreatmentIds();

                               // Drops the reserved range-row identifier and any identifier with
                               // either of the two listed names.
                               var vms = (from id in ids
                                          where !id.Equals(ReservedIdentifiers.RangeRowIdentifier)
                                                && !id.Name.Equals("RangeRow") && !id.Name.Equals("StdId")
                                          select new IdentifierViewModel(id)).ToList();

                               AvailableIds = vms;

                               // Sets IsSelected directly, which does not raise Selected. Every
                               // item with a matching name (compared ordinally) is therefore
                               // marked, and no others are cleared.
                               if (!string.IsNullOrWhiteSpace(selectedIdName))
                               {
                                   foreach (var id in AvailableIds)
                                   {
                                       if (id.Identifier.Name.Equals(selectedIdName))
                                       {
                                           id.IsSelected = true;
                                       }
                                   }
                               }

                               RaisePropertyChanged(() => Selected);
                           });
            }
            catch (Exception ex)
            {
                _logger.Warn("Loading treatment IDs failed: " + ex.Message);
            }
            finally
            {
                // The progress overlay is hidden after the task finishes, whether or not the
                // task throws.
                msg.RequestHide();
            }
        }

        /// <summary>
        /// The message's TreatmentId is the name to preselect; null or blank preselects nothing.
        /// </summary>
        protected override void OnLightboxLoad(TreatmentIDSelectorMessage msg)
        {
            Initialize(msg.TreatmentId);
        }


        private bool CanSelectOk()
        {
            return Selected != null;
        }

        /// <summary>
        /// When the selectable-id list is non-empty and no lightbox message is current, returns the
        /// matching identifiers in that list's order. Otherwise returns every identifier. For
        /// example, a list of [B, A] with identifiers A, B and C gives [B, A].
        /// </summary>
        private IEnumerable<Identifier> GetAvailableTreatmentIds()
        {
            var selectable = _storageAccess.CachedStorage.GetSelectableTreatmentIds();
            var nameMap = _storageAccess.CachedStorage.GetAllIdentifiers();

            if (selectable != null && selectable.Count > 0 && CurrentLightboxMessage == null)
            {
                var list = new List<Identifier>();
                foreach (var id in selectable)
                {
                    foreach (var identifier in nameMap)
                    {
                        if (identifier.Name.Equals(id))
                        {
                            list.Add(identifier);
                            // Takes only the first identifier with that name. Names with no
                            // matching identifier are skipped.
                            break;
                        }
                    }
                }
                return list;
            }

            if (CurrentLightboxMessage == null)
            {
                _logger.Warn("No treatment IDs have been configured previously.");
            }

            return nameMap;
        }


        private void SelectOk()
        {
            // CanSelectOk ensures Selected is non-null whenever the command can run.
            CurrentLightboxMessage.SelectedTreatmentId = Selected;

            HideLightbox(OverlayMessageResult.OK);
        }


        /// <summary>
        /// Clears every item that is not equal to e. Equality compares the wrapped identifiers, so
        /// items wrapping equal identifiers all stay selected.
        /// </summary>
        private void WhenIdSelected(object sender, IdentifierViewModel e)
        {
            if (!e.IsSelected) //prevent stack overflow if we select None
            {
                e.IsSelected = true;
            }

            foreach (var availableId in _availableIds)
            {
                if (!e.Equals(availableId))
                {
                    availableId.IsSelected = false;
                }
            }
        }


        private readonly JS.Common.Logging.ILogger _logger;
        private readonly IMapStorageAccess _storageAccess;

        private IList<IdentifierViewModel> _availableIds;
        private ICommand _okCommand;
    }


    /// <summary>
    ///     View model wrapper for a selectable identifier
    /// </summary>
    public class IdentifierViewModel: ViewModelBase
    {
        private bool _isSelected;


        public IdentifierViewModel(Identifier id)
        {
            Identifier = id;
        }


        /// <summary>
        /// Builds a new Identifier on every read.
        /// </summary>
        public static Identifier Default => new Identifier("none", DataType.Double)
                                            {
                                                DisplayName = Properties.Resources.None
                                            };

        /// <summary>
        /// Falls back to Name when no display name is set.
        /// </summary>
        public string DisplayName => Identifier.DisplayName ?? Identifier.Name;
        public Identifier Identifier { get; }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                Set(ref _isSelected, value);
            }
        }


        public ICommand SelectCommand => _selectCommand ?? (_selectCommand = new RelayCommand(Select));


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

            // Requires an exact type match, so a subclass instance never equals a base instance.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((IdentifierViewModel) obj);
        }

        /// <summary>
        /// Hashes the identifier so the hash agrees with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return Identifier == null
                       ? 0 : Identifier.GetHashCode();
        }


        public event EventHandler<IdentifierViewModel> Selected;

        /// <summary>
        /// A single shared instance that starts selected; the design-time list uses it.
        /// </summary>
        internal static readonly IdentifierViewModel DefaultNone = new IdentifierViewModel(Default)
                                                                   {
                                                                       IsSelected = true
                                                                   };


        protected bool Equals(IdentifierViewModel other)
        {
            return Equals(Identifier, other.Identifier);
        }

        protected virtual void RaiseSelected(IdentifierViewModel e)
        {
            Selected?.Invoke(this, e);
        }


        private void Select()
        {
            // IsSelected is set before the event is raised, so handlers see the sender already
            // selected.
            IsSelected = true;
            RaiseSelected(this);
        }

        private ICommand _selectCommand;
    }
}
