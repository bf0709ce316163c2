/*
 * Wraps one property of one AvaloniaObject for an editor row, either an Avalonia property read
 * through the object's value store or a CLR property read by reflection, and exposes its name,
 * kind, type name, formatted value and value priority. Each constructor fills one of the two
 * property fields and then calls RefreshValue, which reads and formats the value and then reads
 * the priority. Apply and ApplyValue write a value, record any error, and then refresh so the row
 * shows what the target really holds. When the priority is Inherited, a walk up the tree finds the
 * ancestor the value comes from.
 */
using System;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Data;
using Avalonia.Diagnostics;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace AvaDevTools.ViewModels
{
    public sealed class PropertyEntryViewModel : ViewModelBase
    {
        private readonly AvaloniaObject _target;
        /// <summary>
        /// Each constructor sets one of this and _clrProperty and leaves the other null; the
        /// members branch on which one is non-null, and the null-forgiving uses of _clrProperty
        /// rely on that.
        /// </summary>
        private readonly AvaloniaProperty? _avaloniaProperty;
        private readonly PropertyInfo? _clrProperty;
        private string? _error;
        private string _valueText = "";
        private string _priority = "";

        public PropertyEntryViewModel(AvaloniaObject target, AvaloniaProperty property)
        {
            _target = target;
            _avaloniaProperty = property;
            ShortName = property.Name;
            // An attached property is named after its owner type, so an attached Row owned by Grid
            // shows as Grid.Row.
            Name = property.IsAttached ? property.OwnerType.Name + "." + property.Name : property.Name;
            // Attached is tested first, so an attached property is never reported as Direct or
            // Styled.
            Kind = property.IsAttached ? "Attached" : (property.IsDirect ? "Direct" : "Styled");
            GroupKey = property.IsAttached ? property.OwnerType.Name : "";
            TypeName = FriendlyTypeName(property.PropertyType);
            CanEdit = !property.IsReadOnly;
            RefreshValue();
        }

        public PropertyEntryViewModel(AvaloniaObject target, PropertyInfo property)
        {
            _target = target;
            _clrProperty = property;
            ShortName = property.Name;
            Name = property.Name;
            Kind = "CLR";
            GroupKey = "CLR";
            TypeName = FriendlyTypeName(property.PropertyType);
            // A property with a private setter still has CanWrite true, so the setter must also be
            // public for the row to be editable.
            CanEdit = property.CanWrite && property.SetMethod is { IsPublic: true };
            RefreshValue();
        }

        public string Name { get; }
        public string ShortName { get; }
        public string Kind { get; }

        // Grouping key for property lists. Attached properties group under their owner type name,
        // CLR properties under "CLR", all other properties under the empty key.
        public string GroupKey { get; }
        public string TypeName { get; }
        public bool CanEdit { get; }
        public bool IsReadOnlyRow => !CanEdit;

        public Type ValueType => _avaloniaProperty?.PropertyType ?? _clrProperty!.PropertyType;
        public object? RawValue { get; private set; }
        public AvaloniaObject Target => _target;
        public AvaloniaProperty? AvaloniaPropertyRef => _avaloniaProperty;
        public Type? OwnerType => _avaloniaProperty?.OwnerType ?? _clrProperty?.DeclaringType;

        // The element this value came from when Priority is Inherited — the nearest
        // ancestor with a value of its own, so the editor can name the source.
        public AvaloniaObject? InheritedFrom { get; private set; }

        public string ValueText
        {
            get => _valueText;
            private set => Set(ref _valueText, value);
        }

        // The value's priority as reported by diagnostics; "Set" or "Unset" when diagnostics fail,
        // empty for a CLR property.
        public string Priority
        {
            get => _priority;
            private set => Set(ref _priority, value);
        }

        public string? Error
        {
            get => _error;
            private set => Set(ref _error, value);
        }

        public bool Matches(AvaloniaProperty? property) => ReferenceEquals(_avaloniaProperty, property);

        /// <summary>
        /// Pinning is looked up by the display Name, so an attached property is pinned under its
        /// Owner.Name form.
        /// </summary>
        public bool IsPinned => PinnedProperties.Contains(Name);

        /// <summary>The value is inherited from an ancestor that has it from a style.</summary>
        public bool IsInheritedFromStyle
        {
            get
            {
                // Only an Avalonia property with a known inheritance source can be inherited from
                // a style.
                if (InheritedFrom is not { } source || _avaloniaProperty is null) return false;
                try
                {
                    // Style and StyleTrigger both count.
                    return source.GetDiagnostic(_avaloniaProperty).Priority.ToString().StartsWith("Style", StringComparison.Ordinal);
                }
                catch
                {
                    // A failed diagnostic read counts as not coming from a style, so the row still
                    // renders.
                    return false;
                }
            }
        }

        public void RefreshValue()
        {
            try
            {
                // The Avalonia route returns the effective value after styles, inheritance and
                // coercion; the CLR route calls the getter.
                var value = _avaloniaProperty is { } ap
                    ? _target.GetValue(ap)
                    : _clrProperty!.GetValue(_target);
                RawValue = value;
                ValueText = ValueFormatter.Format(value);
            }
            catch (Exception ex)
            {
                // On a failed read RawValue is cleared and the text carries the innermost
                // exception message in place of a value.
                RawValue = null;
                ValueText = "(error: " + RootMessage(ex) + ")";
            }
            // RawValue's private setter raises no notification, so it is raised here by hand;
            // ValueText notifies through Set only when its text changes.
            Raise(nameof(RawValue));
            // Priority is read after the value, and reading it also resets and recomputes
            // InheritedFrom.
            Priority = ReadPriority();
        }

        // Writes a value taken straight from the user interface — a colour form, an enum combo —
        // with no trip through text.
        public void ApplyValue(object? value)
        {
            try
            {
                // A CLR property without a setter is left unwritten, yet Error is still cleared
                // and the row refreshed.
                if (_avaloniaProperty is { } ap)
                    _target.SetValue(ap, value);
                else if (_clrProperty is { CanWrite: true })
                    _clrProperty.SetValue(_target, value);
                Error = null;
            }
            catch (Exception ex)
            {
                Error = RootMessage(ex);
            }
            // The refresh runs whether or not the write succeeded, so a rejected or coerced value
            // shows as what the target now holds.
            RefreshValue();
        }

        public void Apply(string? text)
        {
            try
            {
                if (_avaloniaProperty is { } ap)
                {
                    // Text is parsed against the property's declared type; a parse failure throws
                    // before any write and ends up in Error.
                    var value = ValueParser.Parse(ap.PropertyType, text);
                    _target.SetValue(ap, value);
                }
                else if (_clrProperty is { CanWrite: true })
                {
                    var value = ValueParser.Parse(_clrProperty.PropertyType, text);
                    _clrProperty.SetValue(_target, value);
                }
                Error = null;
            }
            catch (Exception ex)
            {
                Error = RootMessage(ex);
            }
            RefreshValue();
        }

        private string ReadPriority()
        {
            // Cleared on every read so that a value which stopped being inherited does not keep
            // naming a stale source.
            InheritedFrom = null;
            // CLR properties have no Avalonia priority, so their Priority stays empty.
            if (_avaloniaProperty is null) return "";
            try
            {
                var priority = _target.GetDiagnostic(_avaloniaProperty).Priority.ToString();
                if (priority == "Inherited")
                    InheritedFrom = FindInheritanceSource(_target, _avaloniaProperty);
                return priority;
            }
            catch
            {
                // When diagnostics throw, only a coarse Set or Unset is reported, from whether the
                // property has a value set on the target.
                return _target.IsSet(_avaloniaProperty) ? "Set" : "Unset";
            }
        }

        // Walk up the logical/visual tree until some ancestor has a value of its own
        // for the property — that is the element its inherited value came from.
        private static AvaloniaObject? FindInheritanceSource(AvaloniaObject target, AvaloniaProperty property)
        {
            var current = Parent(target);
            // The walk is capped at 256 parents, which ends it even on a very deep tree or a
            // parent chain that loops.
            for (var i = 0; current is not null && i < 256; current = Parent(current), i++)
            {
                try
                {
                    var priority = current.GetDiagnostic(property).Priority.ToString();
                    // The first ancestor whose priority is neither Inherited nor Unset holds a
                    // value of its own, whether local, styled or another priority.
                    if (priority is not ("Inherited" or "Unset"))
                        return current;
                }
                catch
                {
                    // When diagnostics fail on an ancestor, a value set on it is taken as the
                    // source instead.
                    if (current.IsSet(property)) return current;
                }
            }
            // Reached at the top of the tree or at the cap; the row then names no source.
            return null;
        }

        private static string RootMessage(Exception ex)
        {
            while (ex.InnerException is not null) ex = ex.InnerException;
            return ex.Message;
        }

        private static string FriendlyTypeName(Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            // Nullable types gain a trailing question mark, so Nullable<Int32> shows as Int32?.
            if (underlying is not null) return FriendlyTypeName(underlying) + "?";
            if (!type.IsGenericType) return type.Name;
            // A generic type's Name ends in a backtick and its arity, so List`1 of String becomes
            // List<String> and a dictionary of String to Int32 becomes Dictionary<String, Int32>.
            var tick = type.Name.IndexOf('`');
            // A generic type whose own name has no backtick, such as a non-generic type nested in
            // a generic one, keeps its plain name.
            if (tick < 0) return type.Name;
            var args = string.Join(", ", type.GetGenericArguments().Select(FriendlyTypeName));
            return type.Name[..tick] + "<" + args + ">";
        }

        /// <summary>
        /// The logical parent is taken first, and the visual parent only when an object has no
        /// logical parent, so template parts still reach their templated owner.
        /// </summary>
        internal static AvaloniaObject? Parent(AvaloniaObject current) =>
            ((current as ILogical)?.GetLogicalParent() as AvaloniaObject)
            ?? (current as Visual)?.GetVisualParent();
    }
}
