using Celeste.Mod.evmeTor.Backdrops;
using Celeste.Mod.evmeTor.EfficientRendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Utils;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;

namespace Celeste.Mod.evmeTor.EfficientRendering
{
    /// <summary>
    /// Wrapper for MonoGame's stupid cumbersome rendering features.
    /// This class stores all state needed for drawing a "Primitive".
    /// </summary>
    /// <typeparam name="TVert">The type of vertex used in this mesh. Must implement IVertexType.</typeparam>
    public class Mesh<TVert> : IDisposable where TVert : struct, IVertexType
    {
        /// <summary>
        /// Access to the vertex array. Do not change the length, or Bad Things will occur.
        /// Remember to run NotifyVerticesUpdated once you are done with vertices. 
        /// </summary>
        public TVert[] Vertices { get { return _vertices; } }
        /// <summary>
        /// Access to the index array. Do not change the length, or Bad Things will occur.
        /// Remember to run NotifyIndicesUpdated once you are done with indices.
        /// </summary>
        public int[] Indices { get { return _indices; } }
        /// <summary>
        /// The blend state to draw with. Default is AlphaBlend.
        /// </summary>
        public BlendState BlendState { get; set; }
        /// <summary>
        /// Action to apply effect parameters. Runs once per effect pass.
        /// </summary>
        public Action<EffectParameterCollection> SetEffectParametersPerFrame { get; set; }
        /// <summary>
        /// Effect to use for rendering.
        /// </summary>
        public Effect effect { get; set; }

        private bool vertsDirty = false;
        private bool idxsDirty = false;
        private bool disposedValue = false;

        private TVert[] _vertices;
        private int[] _indices;
        VertexDeclaration vertDeclaration;
        int elementCount;
        nint elementsPin;
        FNA3DHelper.FNA3D_VertexBufferBinding vertexBufferBinding;
        nint vertexBuffer;
        nint indexBuffer;
        int vertBufferSize;
        int indexBufferSize;

        #region Construction, initialization, and Teardown

        /// <summary>
        /// Initializes the mesh with the given amount of vertices and indices.
        /// </summary>
        public Mesh(int numVerts, int numIndices)
        {
            //Prepare vertex declaration
            vertDeclaration = new TVert().VertexDeclaration;
            // Read once here. The binding built below reuses both values on every draw.
            elementCount = FNA3DHelper.VertexDeclaration_GetElementCount(vertDeclaration);
            elementsPin = FNA3DHelper.VertexDeclaration_GetElementsPin(vertDeclaration);

            //Prepare vertex and index buffer
            _vertices = new TVert[numVerts];
            _indices = new int[numIndices];
            // Byte size is vertex count times stride. For a 100-node chunk, 10201
            // VertexPositionColor vertices at 16 bytes each gives 163216 bytes.
            vertBufferSize = numVerts * vertDeclaration.VertexStride;
            vertexBuffer = FNA3DHelper.FNA3D_GenVertexBuffer(FNA3DHelper.GLDevice, 1, BufferUsage.WriteOnly, vertBufferSize);
            // Indices are 32-bit ints (4 bytes each), which matches IndexElementSize.ThirtyTwoBits
            // in Draw. For example, 60000 indices take 240000 bytes.
            indexBufferSize = numIndices * 4;
            indexBuffer = FNA3DHelper.FNA3D_GenIndexBuffer(FNA3DHelper.GLDevice, 1, BufferUsage.WriteOnly, indexBufferSize);

            //Prepare other rendering stuff
            effect = GFX.FxPrimitive;
            BlendState = BlendState.AlphaBlend;

            //Prepare vertex buffer binding
            vertexBufferBinding = new FNA3DHelper.FNA3D_VertexBufferBinding
            {
                vertexBuffer = vertexBuffer,
                vertexDeclaration = new FNA3DHelper.FNA3D_VertexDeclaration
                {
                    vertexStride = vertDeclaration.VertexStride,
                    elementCount = elementCount,
                    elements = elementsPin
                },
                vertexOffset = 0,
                instanceFrequency = 0
            };
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Notifies the mesh that you have changed some vertices in the vertex array
        /// </summary>
        public void NotifyVerticesUpdated()
        {
            // Only marks the data. The upload happens on the next Draw, so several edits in one
            // frame cost a single upload.
            vertsDirty = true;
        }


        /// <summary>
        /// Notifies the mesh that you have changed some indices in the index array
        /// </summary>
        public void NotifyIndicesUpdated()
        {
            idxsDirty = true;
        }


        /// <summary>
        /// Draws the mesh.
        /// </summary>
        public unsafe void Draw(Matrix matrix)
        {
            // if disposed, we error at this point.
            if (disposedValue)
                throw new InvalidOperationException("Cannot draw Mesh - it has alread been disposed");

            // Maps pixel coordinates to clip space. With a 320-wide viewport, x=0 gives -1 and
            // x=320 gives 1. Y is negated, so y=0 is the top (+1) and y=height is the bottom (-1).
            Vector2 renderScale = new(2f / Engine.Graphics.GraphicsDevice.Viewport.Width, -2f / Engine.Graphics.GraphicsDevice.Viewport.Height);
            Matrix effectMatrix = Matrix.CreateScale(renderScale.X, renderScale.Y, 1f) * Matrix.CreateTranslation(-1f, 1f, 0f);

            Engine.Instance.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            Engine.Instance.GraphicsDevice.BlendState = BlendState;
            // XNA matrices use row vectors, so the caller's matrix (the camera) is applied first
            // and the pixel-to-clip mapping second.
            effect.Parameters["World"].SetValue(matrix * effectMatrix);

            // Runs after World is set, so the callback sees that value and can override it.
            SetEffectParametersPerFrame?.Invoke(effect.Parameters);

            // pending vertex buffer updates
            if (vertsDirty)
            {
                // The whole array is uploaded, however few vertices changed.
                // Pinning takes the first element, so a mesh with zero vertices cannot be
                // uploaded.
                fixed (TVert* _vertPtr = &_vertices[0])
                    FNA3DHelper.FNA3D_SetVertexBufferData(
                        FNA3DHelper.GLDevice,
                        vertexBuffer,
                        0,
                        (IntPtr)_vertPtr,
                        vertBufferSize,
                        1,
                        1,
                        SetDataOptions.None
                    );
                vertsDirty = false;
            }

            // pending index buffer updates
            if (idxsDirty)
            {
                fixed (int* _idxPtr = &_indices[0])
                    FNA3DHelper.FNA3D_SetIndexBufferData(
                        FNA3DHelper.GLDevice,
                        indexBuffer,
                        0,
                        (IntPtr)_idxPtr,
                        indexBufferSize,
                        SetDataOptions.None
                    );
                idxsDirty = false;
            }

            // draw each effect pass
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                // Within each pass the order is: apply the pass, push device state, bind the
                // vertex buffer, then draw.
                pass.Apply();

                FNA3DHelper.GraphicsDevice_ApplyState(Engine.Graphics.GraphicsDevice);

                fixed (FNA3DHelper.FNA3D_VertexBufferBinding* vertexBufferBindingPtr = &vertexBufferBinding)
                    FNA3DHelper.FNA3D_ApplyVertexBufferBindings(
                        FNA3DHelper.GLDevice,
                        vertexBufferBindingPtr,
                        1,
                        1,
                        0
                    );

                // The primitive count is indices / 3 for a triangle list. For example, 60000
                // indices give 20000 triangles.
                FNA3DHelper.FNA3D_DrawIndexedPrimitives(
                    FNA3DHelper.GLDevice,
                    Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList,
                    0,
                    0,
                    Vertices.Length,
                    0,
                    Indices.Length / 3,
                    indexBuffer,
                    IndexElementSize.ThirtyTwoBits
                );
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Buffer release runs at most once, guarded by disposedValue. After that, Draw throws.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                }

                FNA3DHelper.FNA3D_AddDisposeVertexBuffer(FNA3DHelper.GLDevice, vertexBuffer);
                FNA3DHelper.FNA3D_AddDisposeIndexBuffer(FNA3DHelper.GLDevice, indexBuffer);

                disposedValue = true;
            }
        }

         /// <summary>
         /// Releases the GPU buffers if Dispose was never called.
         /// </summary>
         ~Mesh()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            this.Dispose(disposing: true);
            // Dispose has already released the buffers, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
