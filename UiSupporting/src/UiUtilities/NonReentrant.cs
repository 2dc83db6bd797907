/*
 * Wraps delegates and WPF event handlers so that a call arriving while the same wrapper is still
 * running is dropped instead of nested. Each wrapper sends its call through a NonReentrantBlock's
 * Run. The Method overloads always create a private block. The Get overloads accept a block, so
 * several handlers can share one and suppress each other.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace UiSupporting.UiUtilities {
    public static class NonReentrant {
        /// <summary>
        /// Each call to Method creates its own block, so wrapping the same action twice gives two
        /// independent guards.
        /// </summary>
        public static Action Method(Action action) {
            var block = new NonReentrantBlock();
            return () => block.Run(action);
        }

        public static Action<T> Method<T>(Action<T> action) {
            var block = new NonReentrantBlock();
            // The argument is captured in a closure so that the block's parameterless Run can pass
            // it on.
            return arg => block.Run(() => action(arg));
        }

        public static Action<T1,T2> Method<T1,T2>(Action<T1,T2> action) {
            var block = new NonReentrantBlock();
            return (arg1,arg2) => block.Run(() => action(arg1,arg2));
        }

        /// <summary>
        /// Passing one block to several Get calls makes them exclude each other. For example, if
        /// one handler raises another handler's event, the inner call is skipped while the outer
        /// one is running.
        /// </summary>
        public static EventHandler Get(EventHandler handler, NonReentrantBlock block = null) {
            if (block == null) {
                block = new NonReentrantBlock();
            }
            return (sender, eventArgs) => block.Run(() => handler(sender, eventArgs));
        }

        public static EventHandler<T> Get<T>(EventHandler<T> handler, NonReentrantBlock block = null) {
            if (block == null) {
                block = new NonReentrantBlock();
            }
            return (sender, eventArgs) => block.Run(() => handler(sender, eventArgs));
        }

        public static DependencyPropertyChangedEventHandler GetDependencyPropertyChanged(DependencyPropertyChangedEventHandler handler, NonReentrantBlock block = null) {
            if (block == null) {
                block = new NonReentrantBlock();
            }
            return (sender, eventArgs) => block.Run(() => handler(sender, eventArgs));
        }

        public static RoutedEventHandler GetRouted(RoutedEventHandler handler, NonReentrantBlock block = null) {
            if (block == null) {
                block = new NonReentrantBlock();
            }
            return (sender, eventArgs) => block.Run(() => handler(sender, eventArgs));
        }

        public static RoutedPropertyChangedEventHandler<T> GetRoutedPropertyChanged<T>(RoutedPropertyChangedEventHandler<T> handler, NonReentrantBlock block = null) {
            if (block == null) {
                block = new NonReentrantBlock();
            }
            return (sender, eventArgs) => block.Run(() => handler(sender, eventArgs));
        }

        public static TextChangedEventHandler GetTextChanged(TextChangedEventHandler handler, NonReentrantBlock block = null) {
            if (block == null) {
                block = new NonReentrantBlock();
            }
            return (sender, eventArgs) => block.Run(() => handler(sender, eventArgs));
        }

        public static TextCompositionEventHandler GetTextComposition(TextCompositionEventHandler handler, NonReentrantBlock block = null) {
            if (block == null) {
                block = new NonReentrantBlock();
            }
            return (sender, eventArgs) => block.Run(() => handler(sender, eventArgs));
        }
    }
}
