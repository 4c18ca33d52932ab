/*
 * Central registry that maps each Type to its ISerializer, filled once at static initialization.
 * GetSerializer fills in missing entries on first request: enums get EnumSerializer, List<X> gets
 * ListSerializer<X>, and any other type gets BasicJsonSerializer. Element serializers such as
 * ListSerializer and RangeSerializer call back into GetSerializer for their element types.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace TelneMex {
    public class Serializers {
        /// <summary>
        /// Static initializers run in the order they appear, so these fields exist before
        /// setupRegistry reads them through the Registry initializer.
        /// </summary>
        public static ISerializer<bool> Bool = new BooleanSerializer();
        public static ISerializer<byte> Byte = new PrimitiveSerializer<byte>();
        public static ISerializer<int> Int = new PrimitiveSerializer<int>();
        public static ISerializer<uint> UInt = new PrimitiveSerializer<uint>();
        public static ISerializer<short> Short = new PrimitiveSerializer<short>();
        public static ISerializer<ushort> UShort = new PrimitiveSerializer<ushort>();
        public static ISerializer<long> Long = new PrimitiveSerializer<long>();
        public static ISerializer<ulong> ULong = new PrimitiveSerializer<ulong>();
        public static ISerializer<float> Float = new PrimitiveSerializer<float>();
        public static ISerializer<double> Double = new PrimitiveSerializer<double>();
        public static ISerializer<string> String = new StringSerializer();
        public static ISerializer<PersistenceLevel> persistenceLevel = new EnumSerializer<PersistenceLevel>();

        static Dictionary<Type, object> Registry = setupRegistry();

        private static Dictionary<Type, object> setupRegistry() {
            var registry = new Dictionary<Type, object>();

            registry.Add(typeof(bool), Bool);
            registry.Add(typeof(byte), Byte);
            registry.Add(typeof(short), Short);
            registry.Add(typeof(ushort), UShort);
            registry.Add(typeof(int), Int);
            registry.Add(typeof(uint), UInt);
            registry.Add(typeof(long), Long);
            registry.Add(typeof(ulong), ULong);
            registry.Add(typeof(float), Float);
            registry.Add(typeof(double), Double);
            registry.Add(typeof(string), String);
            registry.Add(typeof(PersistenceLevel), persistenceLevel);
            
            // Stored before the Register calls because Register and the parameterless
            // ListSerializer and RangeSerializer constructors read Registry, which is still null
            // until setupRegistry returns.
            Registry = registry;
            var v2 = new Vector2Serializer();
            var v3 = new Vector3Serializer();
            var col = new ColorSerializer();
            Register(new ListSerializer<Vector2>(v2));
            Register(new ListSerializer<Vector3>(v3));
            Register(new ListSerializer<Color>(col));
            // This constructor fetches the int serializer from the entries already added.
            Register(new ListSerializer<int>());
            Register(new ListSerializer<float>());
            Register(new ListSerializer<double>());
            Register(new ListSerializer<bool>());
            Register(new ListSerializer<List<string>>(new ListSerializer<string>(), '\u001e'));

            Register(v2);
            Register(v3);
            Register(col);
            Register(new QuaternionSerializer());
            Register(new PeerStatusKVPSerializer());

            Register(new RangeSerializer<float>());
            Register(new RangeSerializer<double>());
            Register(new RangeSerializer<int>());

            return Registry;
        }

        /// <summary>
        /// The key comes from T, and a later registration for the same type replaces the earlier
        /// one.
        /// </summary>
        public static void Register<T>(ISerializer<T> serializer) {
            Registry[typeof(T)] = serializer;
        }

        private static ISerializer<T> CreateEnumSerializer<T>() {
            if (!typeof(T).IsEnum)
                throw new Exception("CreateEnumSerializer called with non-enum type");

            // Built through reflection because T carries no enum constraint here.
            return (ISerializer<T>)Activator.CreateInstance(typeof(EnumSerializer<>).MakeGenericType(typeof(T)));
        }

        public static ISerializer<T> GetSerializer<T>() {
            if (!Registry.ContainsKey(typeof(T))) {
                if (typeof(T).IsEnum) {
                    Registry[typeof(T)] = CreateEnumSerializer<T>();
                }
                else if (typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(List<>)) {
                    var elementType = typeof(T).GetGenericArguments()[0];
                    var listSerializerType = typeof(ListSerializer<>).MakeGenericType(elementType);
                    // The parameterless ListSerializer constructor fetches the element serializer,
                    // so nested list types resolve recursively.
                    Registry[typeof(T)] = Activator.CreateInstance(listSerializerType);
                }
                else {
                    // Default to BasicJsonSerializer<T>
                    Registry[typeof(T)] = new BasicJsonSerializer<T>();
                }
            }

            // The result is cached, so later calls for the same type return the same instance.
            return (ISerializer<T>)Registry[typeof(T)];
        }
    }
}
