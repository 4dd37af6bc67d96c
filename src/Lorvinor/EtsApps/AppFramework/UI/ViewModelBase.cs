/*
 * Base class for view models. It raises PropertyChanged by name or by a property-selector lambda,
 * and SetField assigns a field and notifies only when the value actually changes. It also caches a
 * design-mode check and offers a helper that tests whether a set of items share one property
 * value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Lorvinor.EtsApps.AppFramework.UI
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so it is shared by all view models. It is filled on the first read of
        /// IsInDesignMode.
        /// </summary>
        private static bool? _isInDesignMode;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises this object's PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The property that has a new value.</param>
        [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected virtual void OnPropertyChanged([Localizable(false)] string propertyName)
        {
            // The handler is copied first so that an unsubscribe between the null check and the
            // call cannot leave it null.
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        protected void OnPropertyChanged<T>(Expression<Func<T>> selectorExpression)
        {
            // The selector must be a member access such as () => Title, which gives "Title". Any
            // other body throws InvalidCastException.
            OnPropertyChanged(PropertyNameFromExpression(selectorExpression.Body));
        }

        protected bool SetField<T>(ref T field, T value, [Localizable(false)] string propertyName)
        {
            // Uses the default comparer. Setting a string field from "a" to "a" returns false and
            // raises no event.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            // The field is assigned before the event so handlers read the new value.
            OnPropertyChanged(propertyName);
            return true;
        }

        protected bool SetField<T>(ref T field, T value, Expression<Func<T>> selectorExpression)
        {
            return SetField(ref field, value, PropertyNameFromSelectorExpression(selectorExpression));
        }

        public static bool IsInDesignMode
        {
            get
            {
                if (!_isInDesignMode.HasValue)
                {
                    // Asks WPF about a fresh DependencyObject. The answer is kept for the rest of
                    // the process.
                    _isInDesignMode = DesignerProperties.GetIsInDesignMode(new DependencyObject());
                }
                return _isInDesignMode.Value;
            }
        }

        public static string PropertyNameFromSelectorExpression<T>(Expression<Func<T>> selectorExpression)
        {
            return PropertyNameFromExpression(selectorExpression.Body);
        }

        public static string PropertyNameFromExpression(System.Linq.Expressions.Expression expression)
        {
            return ((MemberExpression)expression).Member.Name;
        }

        protected static bool AllSimilarProperty<TItem, TValue>(TItem[] items, Func<TItem, TValue> prop)
        {
            // items must hold at least one element, because items[0] throws on an empty array.
            // Values 1, 1, 1 give true and 1, 2 give false; the first item is also compared with
            // itself.
            var firstValue = prop(items[0]);
            var comparer = EqualityComparer<TValue>.Default;
            return items.All(p => comparer.Equals(firstValue, prop(p)));
        }
    }


}
