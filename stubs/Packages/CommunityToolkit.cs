// Stand-in for Xamarin.CommunityToolkit: the shadow and corner effects (values stored only, drawing
// them is a renderer's job), the numeric validation and event-to-command behaviors, and XCT.Init.
using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.Effects")]
[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.Behaviors")]

namespace Xamarin.CommunityToolkit.Effects
{
    /// <summary>
    /// Only Color, Radius and OffsetY are kept here, while the toolkit's ShadowEffect also has
    /// OffsetX and Opacity.
    /// </summary>
    public static class ShadowEffect
    {
        public static readonly BindableProperty ColorProperty =
            BindableProperty.CreateAttached("Color", typeof(Color), typeof(ShadowEffect), Color.Default);

        public static readonly BindableProperty RadiusProperty =
            BindableProperty.CreateAttached("Radius", typeof(double), typeof(ShadowEffect), -1.0);

        public static readonly BindableProperty OffsetYProperty =
            BindableProperty.CreateAttached("OffsetY", typeof(double), typeof(ShadowEffect), 0.0);

        public static Color GetColor(BindableObject view) => (Color)view.GetValue(ColorProperty);

        public static void SetColor(BindableObject view, Color value) => view.SetValue(ColorProperty, value);

        public static double GetRadius(BindableObject view) => (double)view.GetValue(RadiusProperty);

        public static void SetRadius(BindableObject view, double value) => view.SetValue(RadiusProperty, value);

        public static double GetOffsetY(BindableObject view) => (double)view.GetValue(OffsetYProperty);

        public static void SetOffsetY(BindableObject view, double value) => view.SetValue(OffsetYProperty, value);
    }

    public static class CornerRadiusEffect
    {
        public static readonly BindableProperty CornerRadiusProperty =
            BindableProperty.CreateAttached("CornerRadius", typeof(CornerRadius), typeof(CornerRadiusEffect), default(CornerRadius));

        public static CornerRadius GetCornerRadius(BindableObject view) => (CornerRadius)view.GetValue(CornerRadiusProperty);

        public static void SetCornerRadius(BindableObject view, CornerRadius value) => view.SetValue(CornerRadiusProperty, value);
    }
}

namespace Xamarin.CommunityToolkit.Behaviors
{
    // The entry wears InvalidStyle while its text is not a number in [MinimumValue, MaximumValue]
    // with at most MaximumDecimalPlaces decimals, and its own style again once it is.
    public class NumericValidationBehavior : Behavior<Entry>
    {
        public static readonly BindableProperty InvalidStyleProperty =
            BindableProperty.Create(nameof(InvalidStyle), typeof(Style), typeof(NumericValidationBehavior));

        public static readonly BindableProperty MinimumValueProperty =
            BindableProperty.Create(nameof(MinimumValue), typeof(double), typeof(NumericValidationBehavior), double.NegativeInfinity);

        public static readonly BindableProperty MaximumValueProperty =
            BindableProperty.Create(nameof(MaximumValue), typeof(double), typeof(NumericValidationBehavior), double.PositiveInfinity);

        public static readonly BindableProperty MaximumDecimalPlacesProperty =
            BindableProperty.Create(nameof(MaximumDecimalPlaces), typeof(int), typeof(NumericValidationBehavior), int.MaxValue);

        Style validStyle;
        bool showingInvalid;

        public Style InvalidStyle
        {
            get => (Style)GetValue(InvalidStyleProperty);
            set => SetValue(InvalidStyleProperty, value);
        }

        public double MinimumValue
        {
            get => (double)GetValue(MinimumValueProperty);
            set => SetValue(MinimumValueProperty, value);
        }

        public double MaximumValue
        {
            get => (double)GetValue(MaximumValueProperty);
            set => SetValue(MaximumValueProperty, value);
        }

        public int MaximumDecimalPlaces
        {
            get => (int)GetValue(MaximumDecimalPlacesProperty);
            set => SetValue(MaximumDecimalPlacesProperty, value);
        }

        bool IsValid(string text)
        {
            // No group separators or exponents: "1,5" must not pass as 15.
            const NumberStyles style = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
            var trimmed = (text ?? "").Trim();
            foreach (var culture in new[] { CultureInfo.CurrentCulture, CultureInfo.InvariantCulture })
            {
                if (!double.TryParse(trimmed, style, culture, out var number))
                {
                    continue;
                }
                var separator = culture.NumberFormat.NumberDecimalSeparator;
                var at = trimmed.IndexOf(separator, StringComparison.Ordinal);
                var decimals = at < 0 ? 0 : trimmed.Length - at - separator.Length;
                return number >= MinimumValue && number <= MaximumValue && decimals <= MaximumDecimalPlaces;
            }
            return false;
        }

        protected override void OnAttachedTo(Entry entry)
        {
            base.OnAttachedTo(entry);
            validStyle = entry.Style;
            showingInvalid = false;
            entry.TextChanged += OnTextChanged;
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= OnTextChanged;
            if (showingInvalid)
            {
                entry.Style = validStyle;
                showingInvalid = false;
            }
            base.OnDetachingFrom(entry);
        }

        void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var entry = (Entry)sender;
            var valid = IsValid(e.NewTextValue ?? "");
            if (!valid && !showingInvalid)
            {
                validStyle = entry.Style;
                entry.Style = InvalidStyle;
                showingInvalid = true;
            }
            else if (valid && showingInvalid)
            {
                entry.Style = validStyle;
                showingInvalid = false;
            }
        }
    }

    // Runs Command when the view raises the event EventName. It takes the view's BindingContext,
    // so that its own bindings resolve against the view's view model.
    public class EventToCommandBehavior : Behavior<VisualElement>
    {
        public static readonly BindableProperty EventNameProperty =
            BindableProperty.Create(nameof(EventName), typeof(string), typeof(EventToCommandBehavior));

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(EventToCommandBehavior));

        static readonly MethodInfo onEventMethod =
            typeof(EventToCommandBehavior).GetMethod(nameof(OnEvent), BindingFlags.Instance | BindingFlags.NonPublic);

        VisualElement view;
        EventInfo eventInfo;
        Delegate handler;

        public string EventName
        {
            get => (string)GetValue(EventNameProperty);
            set => SetValue(EventNameProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            view = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnViewBindingContextChanged;

            if (string.IsNullOrEmpty(EventName))
            {
                return;
            }
            eventInfo = bindable.GetType().GetRuntimeEvent(EventName)
                ?? throw new ArgumentException("EventToCommandBehavior: " + bindable.GetType().Name + " has no event " + EventName);
            // (object, EventArgs) binds to any EventHandler-shaped delegate by parameter contravariance.
            handler = onEventMethod.CreateDelegate(eventInfo.EventHandlerType, this);
            eventInfo.AddEventHandler(bindable, handler);
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            if (eventInfo != null)
            {
                eventInfo.RemoveEventHandler(bindable, handler);
            }
            bindable.BindingContextChanged -= OnViewBindingContextChanged;
            eventInfo = null;
            handler = null;
            view = null;
            BindingContext = null;
            base.OnDetachingFrom(bindable);
        }

        void OnViewBindingContextChanged(object sender, EventArgs e)
        {
            BindingContext = view?.BindingContext;
        }

        void OnEvent(object sender, EventArgs e)
        {
            var command = Command;
            var parameter = CommandParameter;
            if (command != null && command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }
    }
}

namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        public static void Init()
        {
            // Nothing to set up: the effects only store values and the behaviors are plain Forms code.
        }
    }
}
