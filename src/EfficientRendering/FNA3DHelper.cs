/*
 * Gives managed code direct access to the native FNA3D library behind FNA's GraphicsDevice, so
 * vertex and index buffers can be created, filled, bound and drawn without going through the
 * managed buffer classes. The structs mirror native layouts for marshalling. The extern functions
 * all take the device handle that the static constructor reads once by reflection.
 * Reflection-built delegates also expose GraphicsDevice.ApplyState and a VertexDeclaration's
 * private element count and element pointer. The static constructor reads
 * Engine.Graphics.GraphicsDevice, so this class must not be touched before the graphics device
 * exists.
 */
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Celeste.Mod.evmeTor.EfficientRendering
{
    public class FNA3DHelper {

        #region C# <-> C interop helper structs

        /// <summary>
        /// Sequential layout keeps field order matching the native struct so it can be passed by
        /// pointer; reordering or adding fields would change what FNA3D reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FNA3D_VertexDeclaration
        {
            public int vertexStride;
            public int elementCount;
            /// <summary>
            /// Address of the declaration's element array, filled from
            /// VertexDeclaration_GetElementsPin, with elementCount taken from
            /// VertexDeclaration_GetElementCount so the two agree.
            /// </summary>
            public IntPtr elements;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FNA3D_VertexBufferBinding
        {
            public IntPtr vertexBuffer;
            /// <summary>
            /// Embedded by value rather than by pointer, so an array of bindings is one contiguous
            /// block that FNA3D_ApplyVertexBufferBindings can walk.
            /// </summary>
            public FNA3D_VertexDeclaration vertexDeclaration;
            public int vertexOffset;
            public int instanceFrequency;
        }
        #endregion

        #region FNA3D functions imports

        /// <summary>
        /// Flag parameters such as dynamic here and bindingsUpdated below are passed as a byte, 1
        /// for true and 0 for false.
        /// </summary>
        [DllImport("FNA3D", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FNA3D_GenVertexBuffer(IntPtr device, byte dynamic, BufferUsage usage, int sizeInBytes);

        [DllImport("FNA3D", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FNA3D_SetVertexBufferData(IntPtr device, IntPtr buffer, int offsetInBytes, IntPtr data, int elementCount, int elementSizeInBytes, int vertexStride, SetDataOptions options);

        [DllImport("FNA3D", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FNA3D_AddDisposeVertexBuffer(IntPtr device, IntPtr buffer);

        [DllImport("FNA3D", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FNA3D_GenIndexBuffer(IntPtr device, byte dynamic, BufferUsage usage, int sizeInBytes);

        [DllImport("FNA3D", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FNA3D_SetIndexBufferData(IntPtr device, IntPtr buffer, int offsetInBytes, IntPtr data, int dataLength, SetDataOptions options);

        [DllImport("FNA3D", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FNA3D_AddDisposeIndexBuffer(IntPtr device, IntPtr buffer);

        /// <summary>
        /// Takes a raw pointer to numBindings consecutive bindings, so callers need an unsafe
        /// context with the memory held in place for the duration of the call.
        /// </summary>
        [DllImport("FNA3D", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void FNA3D_ApplyVertexBufferBindings(IntPtr device, FNA3D_VertexBufferBinding* bindings, int numBindings, byte bindingsUpdated, int baseVertex);

        [DllImport("FNA3D", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FNA3D_DrawIndexedPrimitives(IntPtr device, PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount, IntPtr indices, IndexElementSize indexElementSize);

        #endregion

        #region Various reflection helpers and setup

        // GraphicsDevice is backed by a native pointer which has to be passed to the FNA3D functions above.
        public static readonly IntPtr GLDevice;

        // However, it happens to be tucked away in a private field with no public accessors, so we need to reflect a bit.
        static FNA3DHelper()
        {
            // The value is read once from whatever device Engine.Graphics holds at that moment and
            // cached in a readonly field.
            FieldInfo fieldInfo = typeof(GraphicsDevice).GetField("GLDevice",
                BindingFlags.Instance | BindingFlags.NonPublic);
            GLDevice = (IntPtr) fieldInfo.GetValue(Engine.Graphics.GraphicsDevice);

            // Set up a delegate for calling the GraphicsDevice.ApplyState method
            MethodInfo applyStateMethod = typeof(GraphicsDevice).GetMethod("ApplyState",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // Binding an instance method to an Action whose first parameter is the instance gives
            // an open-instance delegate, so any GraphicsDevice can be passed per call without the
            // overhead of MethodInfo.Invoke.
            GraphicsDevice_ApplyState = (Action<GraphicsDevice>)
                applyStateMethod.CreateDelegate(typeof(Action<GraphicsDevice>));

            // Set up method for making VertexDeclaration manage memory
            FieldInfo fi_VertexDeclaration_elements =
                typeof(VertexDeclaration).GetField("elements", BindingFlags.Instance | BindingFlags.NonPublic);
            // The FieldInfo is resolved once and captured, but each call still reads the field
            // through reflection and returns the current array's length.
            VertexDeclaration_GetElementCount = (arg) => ((VertexElement[])fi_VertexDeclaration_elements.GetValue(arg)).Length;

            FieldInfo fi_VertexDeclaration_elementsPin =
                typeof(VertexDeclaration).GetField("elementsPin", BindingFlags.Instance | BindingFlags.NonPublic);
            VertexDeclaration_GetElementsPin = (arg) => (IntPtr)fi_VertexDeclaration_elementsPin.GetValue(arg);
        }

        // some reflective APIs for efficient updating state
        internal static readonly Action<GraphicsDevice> GraphicsDevice_ApplyState;

        // Delegate wrappers to access private stuff in  VertexDeclaration
        internal static readonly Func<VertexDeclaration, int> VertexDeclaration_GetElementCount;
        internal static readonly Func<VertexDeclaration, IntPtr> VertexDeclaration_GetElementsPin;

        #endregion
    }
}
