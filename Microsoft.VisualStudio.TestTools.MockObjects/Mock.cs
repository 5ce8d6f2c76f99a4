/*
 * Builds a run-time subclass or interface implementation of T with Reflection.Emit and sends its
 * calls to handlers registered on this object. Every Implement overload ends in one of two virtual
 * methods. These resolve a MethodId and argument list to a MockMethodEntry through GetMethodEntry
 * and store a handler for it in _methodEntries. The first read of Instance builds the emitted type
 * in CreateInstanceType, or reuses one from a static cache kept for each T, then constructs it and
 * writes this object into the instance's private _mock field. Each emitted override passes its
 * MethodInfo and boxed arguments back through IMockQueryMethod.IsMocked and
 * IMockHandler.InvokeMethod, which find the matching entry's handler; non-abstract class methods
 * without a handler run their base code. The calling assembly, additional interfaces, constructor
 * and create arguments must be settled before Instance or InstanceType is first read, since both
 * are created once and kept.
 */
#define CODE_ANALYSIS
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.TestTools.MockObjects.Properties;

namespace Microsoft.VisualStudio.TestTools.MockObjects
{
    /// <summary>
    /// T must be a reference type that isn't sealed. The object is both the configuration of the
    /// mock and, through its two explicit interface members, the IMockQueryMethod and IMockHandler
    /// that emitted overrides call back into through their _mock field.
    /// </summary>
    public class Mock<T> : IMockQueryMethod, IMockHandler
        where T : class
    {
        /// <summary>
        /// Passes a null array, which the next constructor reads as no additional interfaces.
        /// </summary>
        public Mock()
            : this((Type[])null)
        {
        }

        /// <summary>
        /// Checks that T can be derived from and that each extra type is a closed interface. It
        /// then finds the calling assembly and flattens T's base interfaces and the extra
        /// interfaces into one deduplicated array that excludes T.
        /// </summary>
        public Mock(params Type[] additionalInterfaces)
        {
            // make sure we can render the type
            if (typeof(T).IsSealed)
            {
                // A sealed type can't be derived from, so no mock type could be emitted for it.
                throw new NotSupportedException(string.Format(null, Resources.Mock_TypeIsSealed, typeof(T).FullName));
            }

            if (additionalInterfaces == null)
            {
                // A null array becomes a single null entry, which both loops below skip, so the
                // mock ends up with no extra interfaces.
                additionalInterfaces = new Type[1];
            }

            foreach (Type additionalInterface in additionalInterfaces)
            {
                if (additionalInterface != null)
                {
                    if (!additionalInterface.IsInterface)
                    {
                        throw new ArgumentException(string.Format(null, Resources.Mock_AdditionalInterfaceIsNotInterface, additionalInterface.FullName));
                    }

                    // An open interface such as IComparable<> is refused because a type can only
                    // implement constructed interfaces.
                    if (additionalInterface.ContainsGenericParameters)
                    {
                        throw new ArgumentException(string.Format(null, Resources.Mock_AdditionalInterfaceContainsGenericParameters, additionalInterface.FullName));
                    }
                }
            }

            // find the first non-standard calling assembly in the stack trace if one was not already set
            if (_callingAssembly == null)
            {
                // Walks up from this constructor and skips frames in this library's assembly and
                // in the core library assembly that holds Activator, reached when construction
                // goes through reflection. The first other frame gives the calling assembly, which
                // later names the emitted assembly and feeds InternalsAreVisible.
                StackTrace stackTrace = new StackTrace();
                StackFrame[] frames = stackTrace.GetFrames();
                foreach (StackFrame frame in frames)
                {
                    MethodBase method = frame.GetMethod();

                    // find the first frame that is in an assembly other then these two assemblies
                    if ((method.ReflectedType.Assembly != typeof(Mock<>).Assembly) &&
                        (method.ReflectedType.Assembly != typeof(Activator).Assembly))
                    {
                        SetCallingAssembly(method.ReflectedType.Assembly);
                        break;
                    }
                }
            }

            // include these types explicitly to make it easier when creating the type
            Dictionary<Type, Type> cleanedUpAdditionalInterfaces = new Dictionary<Type, Type>();
            // T is added as a key first, so that if T is also passed as an additional interface it
            // collapses into this entry and is removed together with it below.
            cleanedUpAdditionalInterfaces.Add(typeof(T), typeof(T));

            // just to make all references the same
            if (typeof(T).IsInterface)
            {
                // On an interface, GetInterfaces returns every interface it inherits, directly or
                // not, while GetMethods and GetProperties return only its own members. Collecting
                // the bases here lets CreateInstanceType emit their members too.
                foreach (Type interfaceType in typeof(T).GetInterfaces())
                {
                    cleanedUpAdditionalInterfaces[interfaceType] = interfaceType;
                }
            }

            // extract explicitly specified interfaces
            foreach (Type additionalInterface in additionalInterfaces)
            {
                if (additionalInterface != null)
                {
                    // Indexing instead of Add keeps duplicates harmless. An interface that is both
                    // listed explicitly and inherited by T or by another listed interface stays a
                    // single key.
                    cleanedUpAdditionalInterfaces[additionalInterface] = additionalInterface;
                    foreach (Type interfaceType in additionalInterface.GetInterfaces())
                    {
                        cleanedUpAdditionalInterfaces[interfaceType] = interfaceType;
                    }
                }
            }

            // extract the target type and do not include it explicinly
            cleanedUpAdditionalInterfaces.Remove(typeof(T));

            // convert back into an array
            additionalInterfaces = new Type[cleanedUpAdditionalInterfaces.Keys.Count];
            // Example: T = IFoo deriving from IBar, with additional { IBaz } where IBaz derives
            // from IDisposable, gives keys {IFoo, IBar, IBaz, IDisposable}. After IFoo is removed,
            // the array holds the other three.
            cleanedUpAdditionalInterfaces.Keys.CopyTo(additionalInterfaces, 0);

            // CreateInstanceType compares this set against cached types and implements each entry
            // in it, so the set must be final before InstanceType is read.
            _additionalInterfaces = additionalInterfaces;
        }

        public Type Type
        {
            get { return typeof(T); }
        }

        /// <summary>
        /// Exposes the flattened array, which never contains T; IsKnownType and the type cache both
        /// read it.
        /// </summary>
        public ICollection<Type> AdditionalInterfaces
        {
            get { return _additionalInterfaces; }
        }

        public Type InstanceType
        {
            get
            {
                // Built on the first read and kept, so later changes to the calling assembly or
                // constructor settings don't reach an already built type.
                if (_instanceType == null)
                {
                    _instanceType = CreateInstanceType();
                }

                return _instanceType;
            }
        }

        public T Instance
        {
            get
            {
                // Created only once. The explicit interface members compare their obj argument
                // with this property, so a read from inside a callback returns the existing
                // instance rather than building another.
                if (_instance == null)
                {
                    _instance = CreateInstance();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Replaces the assembly found from the stack trace. Call it before InstanceType, Instance
        /// or InternalsAreVisible is first read, because each caches a result derived from it.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public void SetCallingAssembly(Assembly assembly)
        {
            _callingAssembly = assembly;
        }

        /// <summary>
        /// The name-based overloads wrap the name in a MethodId with no type, which the virtual
        /// Implement methods later bind to T. A missing argument list is passed on as null and
        /// later treated as empty.
        /// </summary>
        public void Implement(string methodName)
        {
            Implement(methodName, (object)null);
        }

        public void Implement(string methodName, object returnValue)
        {
            Implement(methodName, (object[])null, returnValue);
        }

        public void Implement(string methodName, Exception exception)
        {
            Implement(methodName, (object[])null, exception);
        }

        public void Implement(string methodName, MockDelegate implementation)
        {
            Implement(methodName, (object[])null, implementation);
        }

        /// <summary>
        /// The implementation is wrapped in a MockDelegateHandler&lt;D&gt; and registered through
        /// the general handler overload.
        /// </summary>
        public void ImplementAs<D>(string methodName, D implementation)
            where D : class
        {
            ImplementAs<D>(methodName, (object[])null, implementation);
        }

        public void Implement(string methodName, IMockHandler handler)
        {
            Implement(methodName, (object[])null, handler);
        }

        /// <summary>
        /// Registers a static result with a null return value for the given argument list.
        /// </summary>
        public void Implement(string methodName, object[] arguments)
        {
            Implement(methodName, arguments, (object)null);
        }

        public void Implement(string methodName, object[] arguments, object returnValue)
        {
            Implement(methodName, arguments, (object[])null, returnValue);
        }

        public void Implement(string methodName, object[] arguments, object[] outputArguments)
        {
            Implement(methodName, arguments, outputArguments, (object)null);
        }

        /// <summary>
        /// Uses MethodId's name-only constructor; the type stays null until the virtual overload
        /// fills it in with T.
        /// </summary>
        public void Implement(string methodName, object[] arguments, object[] outputArguments, object returnValue)
        {
            Implement(new MethodId(methodName), arguments, outputArguments, returnValue);
        }

        public void Implement(string methodName, object[] arguments, Exception exception)
        {
            Implement(new MethodId(methodName), arguments, exception);
        }

        public void Implement(string methodName, object[] arguments, MockDelegate implementation)
        {
            Implement(new MethodId(methodName), arguments, implementation);
        }

        public void ImplementAs<D>(string methodName, object[] arguments, D implementation)
            where D : class
        {
            ImplementAs<D>(new MethodId(methodName), arguments, implementation);
        }

        public void Implement(string methodName, object[] arguments, IMockHandler handler)
        {
            Implement(new MethodId(methodName), arguments, handler);
        }

        public void Implement(MethodId methodId)
        {
            Implement(methodId, (object)null);
        }

        public void Implement(MethodId methodId, object returnValue)
        {
            Implement(methodId, (object[])null, returnValue);
        }

        public void Implement(MethodId methodId, Exception exception)
        {
            Implement(methodId, (object[])null, exception);
        }

        public void Implement(MethodId methodId, MockDelegate implementation)
        {
            Implement(methodId, (object[])null, implementation);
        }

        public void ImplementAs<D>(MethodId methodId, D implementation)
            where D : class
        {
            ImplementAs<D>(methodId, (object[])null, implementation);
        }

        public void Implement(MethodId methodId, IMockHandler handler)
        {
            Implement(methodId, (object[])null, handler);
        }

        public void Implement(MethodId methodId, object[] arguments)
        {
            Implement(methodId, arguments, (object)null);
        }

        public void Implement(MethodId methodId, object[] arguments, object returnValue)
        {
            Implement(methodId, arguments, (object[])null, returnValue);
        }

        public void Implement(MethodId methodId, object[] arguments, object[] outputArguments)
        {
            Implement(methodId, arguments, outputArguments, (object)null);
        }

        /// <summary>
        /// Registers a fixed result as a MockStaticHandler built from the resolved method, the
        /// output arguments and the return value. A MethodId without a type is rebound to T with
        /// the same name and generic arguments, and a type outside IsKnownType is refused before
        /// any lookup. A second call with an equal method and arguments replaces the earlier
        /// handler, because GetMethodEntry returns the existing entry.
        /// </summary>
        public virtual void Implement(MethodId methodId, object[] arguments, object[] outputArguments, object returnValue)
        {
            if (methodId == null)
            {
                throw new ArgumentNullException("methodId");
            }

            if (methodId.Type == null)
            {
                methodId = new MethodId(typeof(T), methodId.MethodName, methodId.GenericArguments as Type[]);
            }

            if (!IsKnownType(methodId.Type))
            {
                throw new ArgumentException(string.Format(null, Resources.Mock_UnknownType, methodId.Type.FullName));
            }

            if (arguments == null)
            {
                arguments = new object[0];
            }

            MockMethodEntry entry = GetMethodEntry(methodId, arguments);
            // The handler receives entry.Method, the MethodInfo the resolver settled on, rather
            // than the MethodId.
            SetHandler(entry, new MockStaticHandler(entry.Method, outputArguments, returnValue));
        }

        /// <summary>
        /// Wraps the exception in a MockExceptionHandler and registers it through the general
        /// handler overload.
        /// </summary>
        public void Implement(MethodId methodId, object[] arguments, Exception exception)
        {
            Implement(methodId, arguments, new MockExceptionHandler(exception));
        }

        public void Implement(MethodId methodId, object[] arguments, MockDelegate implementation)
        {
            Implement(methodId, arguments, new MockDelegateHandler(implementation));
        }

        public void ImplementAs<D>(MethodId methodId, object[] arguments, D implementation)
            where D : class
        {
            Implement(methodId, arguments, new MockDelegateHandler<D>(implementation));
        }

        /// <summary>
        /// The general path that every handler-based overload ends in. The method id and argument
        /// list pick the entry, which GetMethodEntry creates on first use, and a null handler is
        /// refused.
        /// </summary>
        public virtual void Implement(MethodId methodId, object[] arguments, IMockHandler handler)
        {
            if (methodId == null)
            {
                throw new ArgumentNullException("methodId");
            }

            if (methodId.Type == null)
            {
                methodId = new MethodId(typeof(T), methodId.MethodName, methodId.GenericArguments as Type[]);
            }

            if (!IsKnownType(methodId.Type))
            {
                throw new ArgumentException(string.Format(null, Resources.Mock_UnknownType, methodId.Type.FullName));
            }

            if (arguments == null)
            {
                arguments = new object[0];
            }

            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            SetHandler(GetMethodEntry(methodId, arguments), handler);
        }

        /// <summary>
        /// Records the parameter types of the base constructor that CreateInstance should call;
        /// only a class T has constructors. The constructor must exist on T and be public,
        /// protected, or internal (IsAssembly) with InternalsAreVisible true. Example:
        /// SetConstructor(typeof(int)) succeeds for a protected MyClass(int) and throws
        /// MissingMethodException for a private one.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public void SetConstructor(params Type[] argumentTypes)
        {
            if (!typeof(T).IsClass)
            {
                throw new InvalidOperationException(Resources.Mock_CanSetConstructorForClassOnly);
            }

            if (argumentTypes == null)
            {
                argumentTypes = new Type[1];
            }

            ConstructorInfo constructorInfo = typeof(T).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, argumentTypes, null);
            if ((constructorInfo != null) && !constructorInfo.IsPublic && !constructorInfo.IsFamily)
            {
                if (!InternalsAreVisible || !constructorInfo.IsAssembly)
                {
                    constructorInfo = null;
                }
            }

            if (constructorInfo == null)
            {
                throw new MissingMethodException(string.Format(null, Resources.Mock_UnknownConstructor, typeof(T).FullName));
            }

            // Set this before SetCreateArguments, which binds against this constructor alone once
            // it is chosen.
            _constructorDefinition = argumentTypes;
        }

        /// <summary>
        /// Checks that some reachable constructor of T accepts the given values, then stores them
        /// for CreateInstance.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public void SetCreateArguments(params object[] arguments)
        {
            if (!typeof(T).IsClass)
            {
                throw new InvalidOperationException(Resources.Mock_CanSetCreateArgumentsForClassOnly);
            }

            if (arguments == null)
            {
                // A null array is read as a single null argument.
                arguments = new object[1];
            }

            ConstructorInfo constructorInfo = null;
            MemberInfo[] constructors = null;

            if (_constructorDefinition == null)
            {
                // Without a chosen constructor, the candidates are every instance constructor that
                // is public, protected, or internal (IsAssembly) when InternalsAreVisible is true.
                constructors = typeof(T).FindMembers(MemberTypes.Constructor, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, delegate(MemberInfo m, Object filterCriteria) { ConstructorInfo c = m as ConstructorInfo; return c.IsPublic || c.IsFamily || (InternalsAreVisible && c.IsAssembly); }, null);
            }
            else
            {
                constructors = new MemberInfo[] { typeof(T).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, _constructorDefinition, null) };
            }

            // try to match the best available constructor to the create arguments (which may or may not exist)
            MethodBase[] methods = new MethodBase[constructors.Length];
            constructors.CopyTo(methods, 0);
            // The binder takes the array by ref and may rearrange it, so it works on a copy and
            // the caller's values are stored unchanged.
            object[] arg = arguments.Clone() as object[];
            Object state;
            try
            {
#pragma warning disable 168
                // DefaultBinder picks the candidate whose parameters best fit the runtime types of
                // the values. Example: with constructors (int) and (string), arguments { "x" }
                // bind to (string), while { 1.5 } fit neither and end in MissingMethodException.
                constructorInfo = Type.DefaultBinder.BindToMethod(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, methods, ref arg, null, null, null, out state) as ConstructorInfo;
#pragma warning restore 168
            }
            catch (MissingMethodException)
            {
                constructorInfo = null;
            }

            if (constructorInfo == null)
            {
                throw new MissingMethodException(string.Format(null, Resources.Mock_UnknownConstructor, typeof(T).FullName));
            }

            // Only the values are kept; CreateInstance looks the constructor up again on the
            // emitted type.
            _createArguments = arguments;
        }

        /// <summary>
        /// Recovers the mock from an emitted instance by reading its private _mock field. Returns
        /// null when the object's type has no such field, as with objects a mock didn't produce, or
        /// when the stored handler isn't a Mock&lt;T&gt; for this same T.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
        public static Mock<T> FromInstance(T instance)
        {
            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }

            FieldInfo fieldInfo = instance.GetType().GetField("_mock", BindingFlags.NonPublic | BindingFlags.Instance);
            if (fieldInfo == null)
            {
                return null;
            }

            return fieldInfo.GetValue(instance) as Mock<T>;
        }

        /// <summary>
        /// Entry point for the prologue of emitted class overrides. Only the single instance this
        /// mock created is accepted. TranslateMethod runs before the virtual IsMocked, so overrides
        /// in subclasses see base class methods as reached through T.
        /// </summary>
        bool IMockQueryMethod.IsMocked(object obj, MethodInfo method, object[] arguments)
        {
            // this test is done here to that the virtual IsMocked can be used
            if (!ReferenceEquals(obj, Instance))
            {
                throw new ArgumentException(Resources.Mock_UnknownObject, "obj");
            }
            else
            {
                return this.IsMocked(TranslateMethod(method), arguments);
            }
        }

        /// <summary>
        /// Entry point for every mocked or abstract call from the emitted type, with the same
        /// instance check and translation as IsMocked above.
        /// </summary>
        object IMockHandler.InvokeMethod(object obj, MethodInfo method, object[] arguments)
        {
            // this test is done here to that the virtual InvokeMethod can be used
            if (!ReferenceEquals(obj, Instance))
            {
                throw new ArgumentException(Resources.Mock_UnknownObject, "obj");
            }
            else
            {
                return this.InvokeMethod(TranslateMethod(method), arguments);
            }
        }

        /// <summary>
        /// Decides which MethodId types may be configured: T, any flattened additional interface,
        /// and Object when T is an interface, because CreateInstanceType then also emits Object's
        /// members. For a class T, a base class type is refused here even though its members are
        /// inherited.
        /// </summary>
        protected bool IsKnownType(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            return 
                (type == typeof(T)) || 
                AdditionalInterfaces.Contains(type) ||
                (typeof(T).IsInterface && (type == typeof(Object)));
        }

        /// <summary>
        /// Returns the registered entry equal to the method id and arguments. Otherwise it asks
        /// MockMethodResolver for a defined method and registers a new entry for it with a null
        /// handler. Throws MissingMethodException when no method can be resolved.
        /// </summary>
        protected MockMethodEntry GetMethodEntry(MethodId methodId, object[] arguments)
        {
            if (methodId == null)
            {
                throw new ArgumentNullException("methodId");
            }

            if (methodId.Type == null)
            {
                methodId = new MethodId(typeof(T), methodId.MethodName, methodId.GenericArguments as Type[]);
            }

            if (!IsKnownType(methodId.Type))
            {
                throw new ArgumentException(string.Format(null, Resources.Mock_UnknownType, methodId.Type.FullName));
            }

            if (arguments == null)
            {
                arguments = new object[0];
            }

            MockMethodEntry entry = FindEqualMethodEntry(methodId, arguments);

            // this is a defined method, add it
            if (entry == null)
            {
                MethodInfo method = MockMethodResolver.FindDefinedMethod(methodId, arguments, InternalsAreVisible);
                if (method != null)
                {
                    entry = new MockMethodEntry(method, arguments);
                    if (_methodEntries == null)
                    {
                        // Created lazily; null means nothing has been registered, which every
                        // reader checks.
                        _methodEntries = new Dictionary<MockMethodEntry, IMockHandler>();
                    }

                    // The entry now exists, so SetHandler accepts it, but with a null value
                    // IsMocked reports false and InvokeMethod throws until a handler is set.
                    _methodEntries[entry] = null;
                }
            }

            if (entry == null)
            {
                throw new MissingMethodException(string.Format(null, Resources.Mock_UnknownMethod, methodId.Type.FullName, methodId.MethodName));
            }

            return entry;
        }

        /// <summary>
        /// Uses the resolver's equality lookup, which lets Implement reuse an entry for the same
        /// method and arguments. Unlike GetMethodEntry it checks no type, registers nothing and
        /// returns null when no entry is equal.
        /// </summary>
        protected MockMethodEntry FindEqualMethodEntry(MethodId methodId, object[] arguments)
        {
            if (methodId == null)
            {
                throw new ArgumentNullException("methodId");
            }

            if (methodId.Type == null)
            {
                methodId = new MethodId(typeof(T), methodId.MethodName, methodId.GenericArguments as Type[]);
            }

            if (arguments == null)
            {
                arguments = new object[0];
            }

            MockMethodEntry result = null;
            if (_methodEntries != null)
            {
                result = MockMethodResolver.FindEqualMethodEntry(_methodEntries, methodId, arguments);
            }

            return result;
        }

        /// <summary>
        /// Reuses a cached emitted type when one fits, else emits a new one. A candidate fits when
        /// its assembly name matches the calling assembly's in everything but the simple name, and
        /// its recorded interfaces equal ours as a set. _cachedTypes is static in the generic
        /// class, so each closed Mock&lt;T&gt; has its own cache and every candidate was already
        /// built for this T.
        /// </summary>
        protected virtual Type CreateInstanceType()
        {
            // first, are there any previously created types that match what we are asking for ?
            foreach (Type candidate in _cachedTypes.Keys)
            {
                // if the calling assembly was set, make sure it matches the candidate calling assembly
                if (_callingAssembly != null)
                {
                    // Both names get the same placeholder, so FullName compares only version,
                    // culture and public key token. The emitted assembly's simple name is a title
                    // or a random value rather than the caller's own, so only these remaining
                    // parts can be compared.
                    AssemblyName candidateAssemblyName = candidate.Assembly.GetName(true);
                    AssemblyName callingAssemblyName = _callingAssembly.GetName(true);
                    candidateAssemblyName.Name = "Candidate";
                    callingAssemblyName.Name = "Candidate";
                    if (!candidateAssemblyName.FullName.Equals(callingAssemblyName.FullName, StringComparison.Ordinal))
                    {
                        continue;
                    }
                }

                // find the cached additional interfaces for the current candidate
                Type[] cachedAdditionalInterfaces = _cachedTypes[candidate];

                // the candidate should have the same number of additional interface required by us
                if (AdditionalInterfaces.Count == cachedAdditionalInterfaces.Length)
                {
                    bool allExist = true;

                    // the candidate and ourselves should have the same interfaces
                    foreach (Type lookingForInterface in AdditionalInterfaces)
                    {
                        bool exists = false;
                        foreach (Type cachedAdditionalInterface in cachedAdditionalInterfaces)
                        {
                            if (cachedAdditionalInterface == lookingForInterface)
                            {
                                exists = true;
                                break;
                            }
                        }

                        if (!exists)
                        {
                            allExist = false;
                            break;
                        }
                    }

                    if (allExist)
                    {
                        return candidate;
                    }
                }
            }

            // an assembly is required to host the new type being created
            AssemblyBuilder assemblyBuilder = null;

            // the default assembly name
            AssemblyName assemblyName = new AssemblyName("Mock" + Guid.NewGuid().ToString("N"));

            // if the calling assembly is known
            if (_callingAssembly != null)
            {
                // base the new assembly's name on the calling assembly name
                assemblyName = _callingAssembly.GetName(true);

                // start with an empty name
                assemblyName.Name = String.Empty;

                // Copying the calling assembly's name keeps its version, culture and key, while
                // the simple name becomes the MockAssemblyNameAttribute title. InternalsAreVisible
                // matches InternalsVisibleTo entries against that same title and the calling key
                // token, so the emitted assembly carries the identity that check accepted.
                MockAssemblyNameAttribute callingAssemblyAttribute = null;
                object[] callingAssemblyAttributes = _callingAssembly.GetCustomAttributes(typeof(MockAssemblyNameAttribute), false);
                if (callingAssemblyAttributes.Length > 0)
                {
                    // find the MockAssemblyNameAttribute on the calling assembly
                    callingAssemblyAttribute = callingAssemblyAttributes[0] as MockAssemblyNameAttribute;

                    if (callingAssemblyAttribute != null)
                    {
                        assemblyName.Name = callingAssemblyAttribute.Title;
                    }
                }

                // make sure the name is not empty
                if (assemblyName.Name.Length == 0)
                {
                    // Used when the attribute is absent or its title is empty: "Mock" followed by
                    // a new GUID in hexadecimal, distinct for each emitted assembly.
                    assemblyName.Name = "Mock" + Guid.NewGuid().ToString("N");
                }
            }

            // define the new assembly
            assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
            // With Run access the dynamic assembly can execute but is never saved.
            ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule(assemblyName.Name + "Module");

            // define the new type
            TypeBuilder typeBuilder = null;
            if (typeof(T).IsInterface)
            {
                // An interface mock is a public class that derives from Object and implements T.
                // Its name joins the assembly name, "Mock", T's name and "Impl", for example
                // Title.MockIFooImpl.
                typeBuilder = moduleBuilder.DefineType(assemblyName.Name + ".Mock" + typeof(T).Name + "Impl", TypeAttributes.Public | TypeAttributes.Class | TypeAttributes.BeforeFieldInit, null, new[] { typeof(T) });
            }
            else
            {
                // A class mock derives from T and copies T's type attributes without Abstract, so
                // it can be instantiated. It also drops the NestedPublic and NestedFamily bits,
                // because the emitted type is defined at module level, and drops HasSecurity.
                typeBuilder = moduleBuilder.DefineType(
                    assemblyName.Name + ".Mock" + typeof(T).Name,
                    typeof(T).Attributes & ~TypeAttributes.Abstract & ~TypeAttributes.NestedPublic & ~TypeAttributes.NestedFamily & ~TypeAttributes.HasSecurity,
                    typeof(T), 
                    new Type[0]);
            }

            // add additional fields required by the new type
            FieldBuilder isFinalizingFieldBuilder = typeBuilder.DefineField("_isFinalizing", typeof(bool), FieldAttributes.Private);
            // _mock is null while the base constructor runs and is filled by CreateInstance
            // afterwards; emitted code tests it to tell the two phases apart. _isFinalizing is set
            // only by the emitted finalizer.
            FieldBuilder mockFieldBuilder = typeBuilder.DefineField("_mock", typeof(IMockHandler), FieldAttributes.Private | FieldAttributes.InitOnly);

            // implement the main type and all additional interfaces
            Implement(typeof(T), typeBuilder, isFinalizingFieldBuilder, mockFieldBuilder);
            // The emitted type must declare each interface for its explicit implementations to be
            // accepted when CreateType runs.
            foreach (Type additionalInterface in AdditionalInterfaces)
            {
                typeBuilder.AddInterfaceImplementation(additionalInterface);
                Implement(additionalInterface, typeBuilder, isFinalizingFieldBuilder, mockFieldBuilder);
            }

            // include additional methods from System.Object if we are mocking an interface
            if (typeof(T).IsInterface)
            {
                // Interfaces don't list Object's members, so those that MockMethodResolver.CanMock
                // accepts are emitted as well. This is why IsKnownType accepts Object for
                // interface mocks.
                Implement(typeof(Object), typeBuilder, isFinalizingFieldBuilder, mockFieldBuilder);
            }

            // CreateType completes the type, after which the builders can't change it. The result
            // is cached with our interface array so later mocks of T from a compatible calling
            // assembly reuse it.
            Type newType = typeBuilder.CreateType();

            // add the newly created type and additional interfaces to the cache
            _cachedTypes.Add(newType, this._additionalInterfaces);

            // return it
            return newType;
        }

        /// <summary>
        /// Constructs the emitted type and links it to this mock. With a chosen constructor it
        /// looks up the emitted constructor with the same parameter types, all of which are public,
        /// and invokes it with the create arguments. Otherwise, or when that lookup fails,
        /// Activator picks a public constructor for the arguments, and a null array means the
        /// parameterless one.
        /// </summary>
        protected virtual T CreateInstance()
        {
            T instance = default(T);

            try
            {
                // first if we did not define the constructor, or we did (and we were lucky to be able to get it)
                if (_constructorDefinition != null)
                {
                    ConstructorInfo constructorInfo = InstanceType.GetConstructor(_constructorDefinition);
                    if (constructorInfo != null)
                    {
                        instance = (T)constructorInfo.Invoke(_createArguments);
                    }
                }

                // if we didn't define the constructor, or we did define it but were not able to get it, take another attempt
                if (instance == default(T))
                {
                    // For a reference type T this is a null test: nothing has been constructed
                    // yet.
                    instance = (T)Activator.CreateInstance(InstanceType, _createArguments);
                }
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps exceptions thrown by the constructor in
                // TargetInvocationException; rethrowing the inner one lets a test see the
                // exception the base constructor threw.
                throw ex.InnerException;
            }

            // now that we have the instance, set the mock field which is not in the original type
            InstanceType.InvokeMember("_mock", BindingFlags.NonPublic | BindingFlags.SetField | BindingFlags.Instance, null, instance, new object[] { this });
            // _mock is written only after the constructor has returned. Any virtual call the base
            // constructor makes therefore sees it null: non-abstract class methods run their base
            // code, and abstract or interface members throw InvalidOperationException from the
            // emitted null check.
            return instance;
        }

        /// <summary>
        /// Tells the prologue of an emitted class override whether to skip the base code. The first
        /// matching entry decides. A handler that itself implements IMockQueryMethod is asked in
        /// turn, and any other non-null handler means mocked. A null handler, or no matching entry
        /// at all, lets the base implementation run.
        /// </summary>
        protected virtual bool IsMocked(MethodInfo method, object[] arguments)
        {
            if (method == null)
            {
                throw new ArgumentNullException("method");
            }

            // Open generic definitions can't stand for an actual call, so they are refused.
            if (method.ContainsGenericParameters)
            {
                throw new ArgumentException(Resources.Mock_MethodContainsGenericParameters, "method");
            }

            if (arguments == null)
            {
                arguments = new object[0];
            }

            MockMethodEntry entry = FindMatchingMethodEntry(method, arguments);
            if (entry != null)
            {
                IMockHandler handler = GetHandler(entry);

                IMockQueryMethod queryMethod = handler as IMockQueryMethod;
                if (queryMethod != null)
                {
                    return queryMethod.IsMocked(Instance, method, arguments);
                }
                else
                {
                    return handler != null;
                }
            }

            return false;
        }

        /// <summary>
        /// Handles every call routed to the mock, including all calls to abstract and interface
        /// members. The first matching entry's handler gets the instance, the method and the
        /// argument array, and the emitted code copies ref and out values the handler leaves in
        /// that array back to the caller. Without a handler it throws MockNotImplementedException
        /// naming the reflected type and the method.
        /// </summary>
        protected virtual object InvokeMethod(MethodInfo method, object[] arguments)
        {
            if (method == null)
            {
                throw new ArgumentNullException("method");
            }
            
            if (method.ContainsGenericParameters)
            {
                throw new ArgumentException(Resources.Mock_MethodContainsGenericParameters, "method");
            }

            if (arguments == null)
            {
                arguments = new object[0];
            }

            MockMethodEntry entry = FindMatchingMethodEntry(method, arguments);
            if (entry != null)
            {
                IMockHandler handler = GetHandler(entry);

                if (handler != null)
                {
                    return handler.InvokeMethod(Instance, method, arguments);
                }
            }

            // we are here either because we could not find a matching method entry in the first place, or because the specific entry has no
            // handler attached to it. time to throw...
            throw new MockNotImplementedException(string.Format(null, Resources.MockDefaultHandler_NotImplemented, method.ReflectedType.FullName, method.Name));
        }

        /// <summary>
        /// Takes the first entry the resolver's collection yields, or null when the collection is
        /// empty.
        /// </summary>
        protected MockMethodEntry FindMatchingMethodEntry(MethodInfo method, object[] arguments)
        {
            ICollection<MockMethodEntry> result = FindMatchingMethodEntries(method, arguments);
            foreach (MockMethodEntry entry in result)
            {
                return entry;
            }

            return null;
        }

        protected ICollection<MockMethodEntry> FindMatchingMethodEntries(MethodInfo method, object[] arguments)
        {
            if (method == null)
            {
                throw new ArgumentNullException("method");
            }

            if (arguments == null)
            {
                arguments = new object[0];
            }

            // An empty array stands in when nothing is registered, so callers can enumerate
            // without a null check.
            ICollection<MockMethodEntry> result = new MockMethodEntry[0];
            if (_methodEntries != null)
            {
                result = MockMethodResolver.FindMatchingMethodEntries(_methodEntries, method, arguments);
            }

            return result;
        }

        /// <summary>
        /// Returns null both for an unknown entry and for a registered entry without a handler;
        /// IsMocked and InvokeMethod treat the two alike.
        /// </summary>
        protected IMockHandler GetHandler(MockMethodEntry entry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }

            if ((_methodEntries == null) || !_methodEntries.ContainsKey(entry))
            {
                return null;
            }
            else
            {
                return _methodEntries[entry];
            }
        }

        /// <summary>
        /// Only entries registered by GetMethodEntry can take a handler; any other entry throws
        /// InvalidOperationException. A null handler is stored as given, which returns the entry to
        /// the unimplemented state.
        /// </summary>
        protected void SetHandler(MockMethodEntry entry, IMockHandler handler)
        {
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }

            if ((_methodEntries == null) || !_methodEntries.ContainsKey(entry))
            {
                throw new InvalidOperationException(Resources.Mock_UnknownMethodEntry);
            }

            _methodEntries[entry] = handler;
        }

        #region Create Helpers

        /// <summary>
        /// Worked out once and then cached: whether internal members of T may be overridden. It is
        /// true only when T is a class, the calling assembly is known, and T's assembly has an
        /// InternalsVisibleTo entry matching the calling assembly in both simple name and public
        /// key token. Its first read fixes the answer, so SetCallingAssembly must come before it.
        /// </summary>
        private bool InternalsAreVisible
        {
            get
            {
                if (!_gotInternalsAreVisible)
                {
                    _gotInternalsAreVisible = true;
                    _internalsAreVisible = false;

                    if (typeof(T).IsClass && (_callingAssembly != null))
                    {
                        Assembly assembly = typeof(T).Assembly;
                        object[] attributes = assembly.GetCustomAttributes(typeof(InternalsVisibleToAttribute), true);
                        if (attributes.Length > 0)
                        {
                            foreach (InternalsVisibleToAttribute attribute in attributes)
                            {
                                // An InternalsVisibleTo value is an assembly display name;
                                // AssemblyName parses the simple name and any public key from it.
                                AssemblyName targetAssemblyName = new AssemblyName(attribute.AssemblyName);
                                AssemblyName callingAssemblyName = _callingAssembly.GetName(true);

                                // if we are using an attribute to change the name of the calling assembly, account for it
                                MockAssemblyNameAttribute callingAssemblyAttribute = null;
                                object[] callingAssemblyAttributes = _callingAssembly.GetCustomAttributes(typeof(MockAssemblyNameAttribute), false);
                                if (callingAssemblyAttributes.Length > 0)
                                {
                                    callingAssemblyAttribute = callingAssemblyAttributes[0] as MockAssemblyNameAttribute;
                                    if (callingAssemblyAttribute != null)
                                    {
                                        // The title replaces the calling name because the emitted
                                        // assembly is named with that title, and the emitted
                                        // assembly is the one that needs access.
                                        callingAssemblyName.Name = callingAssemblyAttribute.Title;
                                    }
                                }

                                if (targetAssemblyName.Name.Equals(callingAssemblyName.Name, StringComparison.Ordinal))
                                {
                                    byte[] targetPublicKeyToken = targetAssemblyName.GetPublicKeyToken();
                                    // An entry without a key gives no token and is read as a
                                    // zero-length one, which only equals a calling assembly whose
                                    // token is also zero-length.
                                    if (targetPublicKeyToken == null)
                                    {
                                        targetPublicKeyToken = new byte[0];
                                    }

                                    byte[] callingPublicKeyToken = callingAssemblyName.GetPublicKeyToken();
                                    if (targetPublicKeyToken.Length == callingPublicKeyToken.Length)
                                    {
                                        bool publicKeyTokenMatches = true;
                                        // Every byte is compared, and any single difference clears
                                        // the flag.
                                        for (int tokenIndex = 0; tokenIndex < targetPublicKeyToken.Length; tokenIndex++)
                                        {
                                            if (targetPublicKeyToken[tokenIndex] != callingPublicKeyToken[tokenIndex])
                                            {
                                                publicKeyTokenMatches = false;
                                            }
                                        }

                                        if (publicKeyTokenMatches)
                                        {
                                            _internalsAreVisible = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return _internalsAreVisible;
            }
        }

        /// <summary>
        /// Emits overrides of one type's members into tb: constructors for classes, then
        /// properties, methods and events. For a class the reflection calls also return inherited
        /// non-private members. Accessors are emitted when their property or event is defined, and
        /// the method loop skips them by their SpecialName flag, so no accessor is built twice.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void Implement(Type t, TypeBuilder tb, FieldBuilder isFinalizingField, FieldBuilder mockField)
        {
            // implement all constructors
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            if (t.IsClass)
            {
                foreach (ConstructorInfo ci in t.GetConstructors(Flags))
                {
                    // Reachable constructors are copied so the emitted type can be built with the
                    // same argument lists. Private ones are left out, and so are internal ones
                    // while InternalsAreVisible is false.
                    if (ci.IsPublic || ci.IsFamily || (InternalsAreVisible && (ci.IsFamilyOrAssembly || ci.IsAssembly)))
                    {
                        Implement(tb, ci);
                    }
                }
            }

            // implement all properties
            foreach (PropertyInfo pi in t.GetProperties(Flags))
            {
                MethodInfo getMethodInfo = pi.GetGetMethod(true);
                // A property is reproduced only if each accessor it has can be mocked; if either
                // one can't, neither is overridden.
                if ((getMethodInfo == null) || MockMethodResolver.CanMock(getMethodInfo, InternalsAreVisible))
                {
                    MethodInfo setMethodInfo = pi.GetSetMethod(true);
                    if ((setMethodInfo == null) || MockMethodResolver.CanMock(setMethodInfo, InternalsAreVisible))
                    {
                        // The index parameter types are passed so that indexers keep their
                        // signature.
                        PropertyBuilder pb = tb.DefineProperty(pi.Name, pi.Attributes, pi.PropertyType, GetParameterTypes(pi.GetIndexParameters()));

                        if (getMethodInfo != null)
                        {
                            MethodBuilder mb = Implement(t, tb, getMethodInfo, isFinalizingField, mockField);
                            pb.SetGetMethod(mb);
                        }

                        if (setMethodInfo != null)
                        {
                            MethodBuilder mb = Implement(t, tb, setMethodInfo, isFinalizingField, mockField);
                            pb.SetSetMethod(mb);
                        }
                    }
                }
            }

            foreach (MethodInfo mi in t.GetMethods(Flags))
            {
                // if we can not mock the method, maybe it is a finalizer
                if (!MockMethodResolver.CanMock(mi, InternalsAreVisible))
                {
                    // finalizers are defined as protected and overridable
                    if (t.IsClass && (mi.IsFamily && mi.IsVirtual && (mi.Name.Equals("Finalize", StringComparison.Ordinal) && (mi.GetParameters().Length == 0))))
                    {
                        // A protected virtual parameterless Finalize reaches this point because
                        // CanMock refused it, and it gets the special override from
                        // ImplementFinalizer.
                        ImplementFinalizer(tb, mi, isFinalizingField);
                    }
                }
                else
                {
                    // ignore generated properties - they were handled earlier
                    if ((mi.Attributes & MethodAttributes.SpecialName) == 0)
                    {
                        Implement(t, tb, mi, isFinalizingField, mockField);
                    }
                }
            }

            // implement all events
            foreach (EventInfo ei in t.GetEvents(Flags))
            {
                MethodInfo addMethodInfo = ei.GetAddMethod(true);
                // The event is defined only when its add accessor can be mocked; its remove
                // accessor is then emitted whenever it exists.
                if (MockMethodResolver.CanMock(addMethodInfo, InternalsAreVisible))
                {
                    MethodInfo removeMethodInfo = ei.GetRemoveMethod(true);
                    EventBuilder eb = tb.DefineEvent(ei.Name, ei.Attributes, ei.EventHandlerType);
                    if (addMethodInfo != null)
                    {
                        MethodBuilder mb = Implement(t, tb, addMethodInfo, isFinalizingField, mockField);
                        eb.SetAddOnMethod(mb);
                    }

                    if (removeMethodInfo != null)
                    {
                        MethodBuilder mb = Implement(t, tb, removeMethodInfo, isFinalizingField, mockField);
                        eb.SetRemoveOnMethod(mb);
                    }
                }
            }
        }

        /// <summary>
        /// Emits a constructor with the same parameter types that only forwards each argument to
        /// the base constructor. Family (4) and Assembly (3) together cover all three access bits,
        /// so clearing both and adding Public makes the copy public. Example: a protected
        /// constructor becomes public, so CreateInstance and Activator can reach it.
        /// </summary>
        private static ConstructorBuilder Implement(TypeBuilder tb, ConstructorInfo ci)
        {
            // currently unsupported:
            // PinvokeImpl, SpecialName, RTSpecialName
            ConstructorBuilder cb = tb.DefineConstructor(
                ci.Attributes 
                    & ~MethodAttributes.Family
                    & ~MethodAttributes.Assembly
                    & ~MethodAttributes.HasSecurity
                | MethodAttributes.Public,
                ci.CallingConvention, 
                GetParameterTypes(ci.GetParameters()));

            // generate constructor code
            ILGenerator ilg = cb.GetILGenerator();
            ilg.Emit(OpCodes.Ldarg_0); // this for the call to the original constructor
            for (int i = 0; i < ci.GetParameters().Length; i++)
            {
                // Argument 0 is this, so the base parameters start at index 1.
                ilg.Emit(OpCodes.Ldarg, i + 1);    // original parameters
            }

            ilg.Emit(OpCodes.Call, ci);
            ilg.Emit(OpCodes.Ret);
            return cb;
        }

        /// <summary>
        /// Emits one override for mi and returns its builder so property and event definitions can
        /// attach it. Interface members become private final explicit implementations, and class
        /// members keep their name and attributes without Abstract. In both cases
        /// DefineMethodOverride links the builder to mi, and the body follows below.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private static MethodBuilder Implement(Type t, TypeBuilder tb, MethodInfo mi, FieldInfo isFinalizingField, FieldInfo mockField)
        {
            MethodBuilder mb = null;
            if (t.IsInterface)
            {
                // currently unsupported:
                // PinvokeImpl, SpecialName, RTSpecialName
                mb = tb.DefineMethod(
                    t.FullName + "." + mi.Name,
                    mi.Attributes 
                        & ~(MethodAttributes.Public | MethodAttributes.Abstract | MethodAttributes.HasSecurity)
                        | (MethodAttributes.Private | MethodAttributes.Final),
                    mi.CallingConvention, 
                    mi.ReturnType, 
                    GetParameterTypes(mi.GetParameters()));
            }
            else
            {
                // currently unsupported:
                // PinvokeImpl, SpecialName, RTSpecialName
                mb = tb.DefineMethod(
                    mi.Name,
                    mi.Attributes 
                        & ~MethodAttributes.Abstract 
                        & ~MethodAttributes.HasSecurity, 
                    mi.CallingConvention, 
                    mi.ReturnType, 
                    GetParameterTypes(mi.GetParameters()));
            }

            // if it is a generic method, we need to construct the parameters
            if (mi.IsGenericMethod)
            {
                // The override declares its own generic parameters mirroring mi's names, attribute
                // flags and constraints, so its signature can stand in for mi.
                string[] genericParameterNames = null;
                Type[] genericArguments = mi.GetGenericArguments();
                genericParameterNames = new string[genericArguments.Length];
                for (int currentGenericParameter = 0; currentGenericParameter < genericParameterNames.Length; currentGenericParameter++)
                {
                    genericParameterNames[currentGenericParameter] = genericArguments[currentGenericParameter].Name;
                }

                GenericTypeParameterBuilder[] genericParameters = mb.DefineGenericParameters(genericParameterNames);
                for (int currentGenericParameter = 0; currentGenericParameter < genericParameters.Length; currentGenericParameter++)
                {
                    genericParameters[currentGenericParameter].SetGenericParameterAttributes(genericArguments[currentGenericParameter].GenericParameterAttributes);

                    Type[] genericParameterConstraints = genericArguments[currentGenericParameter].GetGenericParameterConstraints();
                    IList<Type> interfaceConstraints = new List<Type>();
                    foreach (Type genericParameterConstraint in genericParameterConstraints)
                    {
                        // IsClass sorts a constraint into the base type slot; every other
                        // constraint, interfaces included, goes into the interface list.
                        if (genericParameterConstraint.IsClass)
                        {
                            genericParameters[currentGenericParameter].SetBaseTypeConstraint(genericParameterConstraint);
                        }
                        else
                        {
                            interfaceConstraints.Add(genericParameterConstraint);
                        }
                    }

                    if (interfaceConstraints.Count > 0)
                    {
                        Type[] typeConstraints = new Type[interfaceConstraints.Count];
                        interfaceConstraints.CopyTo(typeConstraints, 0);
                        genericParameters[currentGenericParameter].SetInterfaceConstraints(typeConstraints);
                    }
                }
            }

            // Records an explicit override, so even a class method is linked to mi directly
            // instead of by name and signature alone.
            tb.DefineMethodOverride(mb, mi);

            // generate method code
            ILGenerator ilg = mb.GetILGenerator();

            // declare local (return value)
            LocalBuilder returnValueLocal = null;
            // Locals hold the return value, a Type[] for generic arguments, and the object[]
            // argument array. PushParameters fills that array, and the ref/out copy-back reads it.
            // Each local is declared only when the method needs it.
            if (mb.ReturnType != typeof(void))
            {
                returnValueLocal = ilg.DeclareLocal(mb.ReturnType);
            }

            // if it is a generic method
            LocalBuilder genericArgumentsLocal = null;
            if (mi.IsGenericMethod)
            {
                genericArgumentsLocal = ilg.DeclareLocal(typeof(Type[]));
            }

            // declare local (args)
            LocalBuilder argumentsLocal = null;
            if (mi.GetParameters().Length > 0)
            {
                argumentsLocal = ilg.DeclareLocal(typeof(object[]));
            }

            // define labels
            Label returnLabel = ilg.DefineLabel();

            // create ref parameters
            ParameterInfo[] parameterInfos = null;

            // Only non-abstract class methods have a base body to fall back on. Their prologue
            // calls it directly while the object is finalizing or not yet linked to its mock;
            // otherwise it asks IsMocked and calls the base body when the answer is false.
            if (t.IsClass && !mi.IsAbstract)
            {
                // code equivalent to if (this.isFinalizing || this.mock == null || !mock.IsMocked(...)) call the original method
                ilg.Emit(OpCodes.Ldarg_0);
                ilg.Emit(OpCodes.Ldfld, isFinalizingField);
                Label finalizingLabel = ilg.DefineLabel();
                ilg.Emit(OpCodes.Brtrue, finalizingLabel);
                ilg.Emit(OpCodes.Ldarg_0);
                ilg.Emit(OpCodes.Ldfld, mockField);
                // A null _mock means the base constructor is still running, so the base code runs
                // instead of the mock.
                ilg.Emit(OpCodes.Brfalse, finalizingLabel);

                // Pushes the IMockQueryMethod view of _mock, this, the MethodInfo and a fresh
                // argument array as the arguments of IsMocked.
                PushParameters(ilg, t, typeof(IMockQueryMethod), mi, genericArgumentsLocal, argumentsLocal, mockField);
                ilg.EmitCall(OpCodes.Callvirt, typeof(IMockQueryMethod).GetMethod("IsMocked"), null);
                Label mockedLabel = ilg.DefineLabel();
                ilg.Emit(OpCodes.Brtrue, mockedLabel);
                ilg.MarkLabel(finalizingLabel);

                // return (returnValue = originalMethod(args))
                ilg.Emit(OpCodes.Ldarg_0);
                parameterInfos = mi.GetParameters();
                for (int currentParameter = 0; currentParameter < parameterInfos.Length; currentParameter++)
                {
                    ilg.Emit(OpCodes.Ldarg, currentParameter + 1);    // original method parameters
                }

                // Call rather than Callvirt, so the base implementation runs instead of
                // dispatching back into this same override.
                ilg.EmitCall(OpCodes.Call, mi, null);
                if (mb.ReturnType != typeof(void))
                {
                    ilg.Emit(OpCodes.Stloc, returnValueLocal);
                }

                // The base result is already in the local, so the jump to the shared epilogue
                // skips the mock call.
                ilg.Emit(OpCodes.Br, returnLabel);
                ilg.MarkLabel(mockedLabel);
            }

            // this code is the same for properties, methods, etc
            // return (returnValue = handler.InvokeMethod(args))
            PushParameters(ilg, t, null, mi, genericArgumentsLocal, argumentsLocal, mockField);
            // Abstract and interface methods start here, as does any class method the mock claims.
            // InvokeMethod's object result stays on the stack during the copy-back below.
            ilg.EmitCall(OpCodes.Callvirt, typeof(IMockHandler).GetMethod("InvokeMethod"), null);
            if (parameterInfos == null)
            {
                parameterInfos = mi.GetParameters();
            }

            // Set ref/out parameters
            for (int currentParameter = 0; currentParameter < parameterInfos.Length; currentParameter++)
            {
                // Skips arrays and types without an element type, so only by-reference parameters
                // are copied back.
                if (parameterInfos[currentParameter].ParameterType.IsArray || !parameterInfos[currentParameter].ParameterType.HasElementType)
                {
                    continue;
                }

                // A placeholder; a real label is defined only for ref parameters, whose write can
                // be skipped.
                Label isSameLabel = new Label();

                // For a ref parameter the caller's current value is boxed and compared with the
                // array slot, using static object.Equals for value types and identity for
                // references. When they are equal the write is skipped, so a slot the handler left
                // alone doesn't reassign the caller's variable.
                if (!parameterInfos[currentParameter].IsOut)
                {
                    // if (ref val != args[i]) then ref val = args[i]
                    ilg.Emit(OpCodes.Ldarg, currentParameter + 1);
                    Type refArgType = parameterInfos[currentParameter].ParameterType.GetElementType();
                    ilg.Emit(OpCodes.Ldobj, refArgType);
                    ilg.Emit(OpCodes.Box, refArgType);
                    ilg.Emit(OpCodes.Ldloc, argumentsLocal);
                    ilg.Emit(OpCodes.Ldc_I4, currentParameter);
                    ilg.Emit(OpCodes.Ldelem_Ref);

                    if (refArgType.IsValueType)
                    {
                        ilg.EmitCall(OpCodes.Call, typeof(object).GetMethod("Equals", BindingFlags.Static | BindingFlags.Public), null);
                    }
                    else
                    {
                        ilg.Emit(OpCodes.Ceq);
                    }

                    isSameLabel = ilg.DefineLabel();
                    ilg.Emit(OpCodes.Brtrue, isSameLabel);
                }

                ilg.Emit(OpCodes.Ldarg, currentParameter + 1);
                ilg.Emit(OpCodes.Ldloc, argumentsLocal);
                ilg.Emit(OpCodes.Ldc_I4, currentParameter);
                ilg.Emit(OpCodes.Ldelem_Ref);
                // unbox.any turns the handler's object back into the element type. For a value
                // type, a null slot throws NullReferenceException and a slot of another type
                // throws InvalidCastException.
                ilg.Emit(OpCodes.Unbox_Any, parameterInfos[currentParameter].ParameterType.GetElementType());
                ilg.Emit(OpCodes.Stobj, parameterInfos[currentParameter].ParameterType.GetElementType());

                // Out parameters always take the array value, which is the default from
                // PushParameters unless the handler replaced it.
                if (!parameterInfos[currentParameter].IsOut)
                {
                    ilg.MarkLabel(isSameLabel);
                }
            }

            // The mock result is converted with unbox.any and stored, and both paths then meet at
            // returnLabel and return the local. Example: for an int return, a handler returning a
            // boxed 5 yields 5, and one returning null throws NullReferenceException.
            if (mb.ReturnType != typeof(void))
            {
                ilg.Emit(OpCodes.Unbox_Any, mb.ReturnType);
                ilg.Emit(OpCodes.Stloc, returnValueLocal);
                ilg.Emit(OpCodes.Br, returnLabel);
                ilg.MarkLabel(returnLabel);
                ilg.Emit(OpCodes.Ldloc, returnValueLocal);
            }
            else
            {
                // Void methods discard InvokeMethod's result. The base path jumps past this pop
                // because it left nothing on the stack.
                ilg.Emit(OpCodes.Pop);
                ilg.MarkLabel(returnLabel);
            }

            ilg.Emit(OpCodes.Ret);
            return mb;
        }

        /// <summary>
        /// Pushes the call target and three arguments for IsMocked or InvokeMethod: _mock (cast to
        /// castType when that differs from t), this, the called MethodInfo, and an object[] of the
        /// arguments. It first loads the target once more to test it. If that is null, because the
        /// constructor is still running or because _mock isn't a castType, it throws
        /// InvalidOperationException.
        /// </summary>
        private static void PushParameters(ILGenerator ilg, Type t, Type castType, MethodInfo mi, LocalBuilder genericArgumentsLocal, LocalBuilder argumentsLocal, FieldInfo mockField)
        {
            ilg.Emit(OpCodes.Ldarg_0);
            ilg.Emit(OpCodes.Ldfld, mockField);
            if ((castType != null) && (castType != t))
            {
                // isinst yields null rather than throwing when _mock isn't a castType, and the
                // check below turns that null into InvalidOperationException.
                ilg.Emit(OpCodes.Isinst, castType);
            }

            Label mockFieldIsNotNullLabel = ilg.DefineLabel();
            ilg.Emit(OpCodes.Brtrue, mockFieldIsNotNullLabel);
            ilg.Emit(OpCodes.Ldstr, Resources.Mock_CannotCallAbstractMethodsFromConstructor);
            ilg.Emit(OpCodes.Newobj, typeof(InvalidOperationException).GetConstructor(new Type[] { typeof(string) }));
            ilg.Emit(OpCodes.Throw);
            ilg.MarkLabel(mockFieldIsNotNullLabel);

            // ((castType)_mock) as the call target
            ilg.Emit(OpCodes.Ldarg_0);
            ilg.Emit(OpCodes.Ldfld, mockField);

            if ((castType != null) && (castType != t))
            {
                ilg.Emit(OpCodes.Isinst, castType);
            }

            // this, MethodBase.GetMethodFromHandle(token) as MethodInfo
            ilg.Emit(OpCodes.Ldarg_0);
            // ldtoken followed by GetMethodFromHandle recovers the MethodInfo at run time. For
            // members of generic types the type handle is passed too, since a method handle alone
            // doesn't say which instantiation of the declaring type is meant.
            ilg.Emit(OpCodes.Ldtoken, mi);
            if (!mi.DeclaringType.IsGenericType)
            {
                ilg.EmitCall(OpCodes.Call, typeof(MethodBase).GetMethod("GetMethodFromHandle", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(RuntimeMethodHandle) }, null), null);
            }
            else
            {
                ilg.Emit(OpCodes.Ldtoken, mi.DeclaringType);
                ilg.EmitCall(OpCodes.Call, typeof(MethodBase).GetMethod("GetMethodFromHandle", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(RuntimeMethodHandle), typeof(RuntimeTypeHandle) }, null), null);
            }

            // Narrows the MethodBase to the MethodInfo that the interface methods take.
            ilg.Emit(OpCodes.Isinst, typeof(MethodInfo));

            // if it is a generic method, we need to construct it
            if (mi.IsGenericMethod)
            {
                // The run-time value is closed with the call's own type arguments. Each generic
                // parameter token is turned into a Type, and the array is passed to
                // MakeGenericMethod, so IsMocked and InvokeMethod always receive a closed
                // MethodInfo.
                ilg.EmitCall(OpCodes.Callvirt, typeof(MethodInfo).GetMethod("GetGenericMethodDefinition"), null);
                Type[] genericParameters = mi.GetGenericArguments();
                ilg.Emit(OpCodes.Ldc_I4, genericParameters.Length);
                ilg.Emit(OpCodes.Newarr, typeof(Type));
                if (genericParameters.Length > 0)
                {
                    ilg.Emit(OpCodes.Stloc, genericArgumentsLocal);
                    for (int i = 0; i < genericParameters.Length; i++)
                    {
                        ilg.Emit(OpCodes.Ldloc, genericArgumentsLocal);
                        ilg.Emit(OpCodes.Ldc_I4, i);
                        ilg.Emit(OpCodes.Ldtoken, genericParameters[i]);
                        ilg.EmitCall(OpCodes.Call, typeof(Type).GetMethod("GetTypeFromHandle", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(RuntimeTypeHandle) }, null), null);
                        ilg.Emit(OpCodes.Stelem_Ref);
                    }

                    ilg.Emit(OpCodes.Ldloc, genericArgumentsLocal);
                }

                ilg.EmitCall(OpCodes.Callvirt, typeof(MethodInfo).GetMethod("MakeGenericMethod", new Type[] { typeof(Type[]) }), null);
            }

            ParameterInfo[] parameterInfos = mi.GetParameters();
            // The argument array is kept in argumentsLocal, so after InvokeMethod the emitted code
            // reads the same array the handler saw. On the mocked class path this is the second
            // array built, the one passed to InvokeMethod. A method without parameters gets an
            // empty array left on the stack and no local.
            ilg.Emit(OpCodes.Ldc_I4, parameterInfos.Length);
            ilg.Emit(OpCodes.Newarr, typeof(object));
            if (parameterInfos.Length > 0)
            {
                ilg.Emit(OpCodes.Stloc, argumentsLocal);
                for (int i = 0; i < parameterInfos.Length; i++)
                {
                    ilg.Emit(OpCodes.Ldloc, argumentsLocal);
                    ilg.Emit(OpCodes.Ldc_I4, i);
                    // By-value arguments are boxed, which leaves references as they are, and ref
                    // arguments are read through their reference with ldobj and then boxed. Out
                    // arguments start as the element type's default, because their incoming value
                    // isn't defined.
                    if (!parameterInfos[i].ParameterType.IsByRef)
                    {
                        ilg.Emit(OpCodes.Ldarg, i + 1);
                        ilg.Emit(OpCodes.Box, parameterInfos[i].ParameterType);
                    }
                    else if (!parameterInfos[i].IsOut)
                    {
                        ilg.Emit(OpCodes.Ldarg, i + 1);
                        Type refArgType = parameterInfos[i].ParameterType.GetElementType();
                        ilg.Emit(OpCodes.Ldobj, refArgType);
                        ilg.Emit(OpCodes.Box, refArgType);
                    }
                    else
                    {
                        Type refArgType = parameterInfos[i].ParameterType.GetElementType();
                        // A new local is declared for each out parameter every time PushParameters
                        // runs, and initobj sets it to the default value.
                        LocalBuilder refArgLocal = ilg.DeclareLocal(refArgType);
                        ilg.Emit(OpCodes.Ldloca_S, refArgLocal);
                        ilg.Emit(OpCodes.Initobj, refArgType);
                        ilg.Emit(OpCodes.Ldloc_S, refArgLocal);
                        ilg.Emit(OpCodes.Box, refArgType);
                    }
                    
                    ilg.Emit(OpCodes.Stelem_Ref);
                }

                ilg.Emit(OpCodes.Ldloc, argumentsLocal);
            }
        }

        /// <summary>
        /// Keeps by-reference parameter types as they are, so the copied signatures still line up
        /// with the members they override.
        /// </summary>
        private static Type[] GetParameterTypes(ParameterInfo[] parameters)
        {
            Type[] result = new Type[parameters.Length];
            for (int currentParameter = 0; currentParameter < result.Length; currentParameter++)
            {
                result[currentParameter] = parameters[currentParameter].ParameterType;
            }

            return result;
        }

        /// <summary>
        /// Overrides Finalize with try { _isFinalizing = true; } finally { base.Finalize(); }. Once
        /// the flag is set, the emitted overrides of non-abstract class methods run their base
        /// bodies without consulting the mock. No explicit override is recorded; the copied virtual
        /// attributes and the identical name and signature make it an override.
        /// </summary>
        private static void ImplementFinalizer(TypeBuilder tb, MethodInfo mi, FieldInfo isFinalizingField)
        {
            MethodBuilder mb = null;

            // currently unsupported:
            // PinvokeImpl, SpecialName, RTSpecialName
            mb = tb.DefineMethod(
                mi.Name,
                mi.Attributes 
                    & ~MethodAttributes.HasSecurity,
                mi.CallingConvention, 
                mi.ReturnType, 
                new Type[0]);

            // generate method code
            ILGenerator ilg = mb.GetILGenerator();
            ilg.BeginExceptionBlock();
            ilg.Emit(OpCodes.Ldarg_0);
            ilg.Emit(OpCodes.Ldc_I4_1);
            ilg.Emit(OpCodes.Stfld, isFinalizingField);
            ilg.BeginFinallyBlock();
            ilg.Emit(OpCodes.Ldarg_0);
            ilg.EmitCall(OpCodes.Call, mi, null);
            ilg.EndExceptionBlock();
            ilg.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// When a callback names a method declared on a base class of class T, the method is looked
        /// up again through typeof(T). The MethodHandle comparison means only that same method
        /// replaces it, not an overload or a hiding member with the same name, and the result
        /// carries T as its reflected type. Other methods pass through unchanged.
        /// </summary>
        private static MethodInfo TranslateMethod(MethodInfo method)
        {
            if ((method != null) && method.DeclaringType.IsClass && typeof(T).IsClass && (method.DeclaringType != typeof(T)) && method.DeclaringType.IsAssignableFrom(typeof(T)))
            {
                foreach (MethodInfo mi in typeof(T).GetMember(method.Name, MemberTypes.Method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (mi.MethodHandle == method.MethodHandle)
                    {
                        method = mi;
                        break;
                    }
                }
            }

            return method;
        }

        #endregion

        #region Data Members

        /// <summary>
        /// Set once by the Instance getter.
        /// </summary>
        private T _instance = default(T);
        /// <summary>
        /// Static, so one cache exists for each closed Mock&lt;T&gt; and is shared by all its
        /// instances. It maps each emitted type to the interface array it was built with, and as a
        /// ConcurrentDictionary it can be enumerated while other threads add to it.
        /// </summary>
        private static readonly IDictionary<Type, Type[]> _cachedTypes = new ConcurrentDictionary<Type, Type[]>();
        /// <summary>
        /// Maps registered entries to their handlers. It stays null until the first registration,
        /// and a null value means the entry has no handler yet.
        /// </summary>
        private IDictionary<MockMethodEntry, IMockHandler> _methodEntries;
        /// <summary>
        /// Flattened and deduplicated, never containing T.
        /// </summary>
        private Type[] _additionalInterfaces;
        private Type _instanceType;
        /// <summary>
        /// Parameter types from SetConstructor, or null to let Activator choose.
        /// </summary>
        private Type[] _constructorDefinition;
        /// <summary>
        /// Values from SetCreateArguments; null means none.
        /// </summary>
        private object[] _createArguments;
        /// <summary>
        /// Guards the one-time computation of _internalsAreVisible.
        /// </summary>
        private bool _gotInternalsAreVisible;
        private bool _internalsAreVisible;
        /// <summary>
        /// Found from the stack in the constructor or set by SetCallingAssembly; null when neither
        /// supplied one.
        /// </summary>
        private Assembly _callingAssembly;

        #endregion
    }
}
