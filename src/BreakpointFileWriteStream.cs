/*
 * File stream bound to one BlockEntry: it opens an existing file for writing at the block's saved
 * position, refuses any write that would pass the block's end, and copies the stream position back
 * into the block after each write. The asynchronous path wraps the caller's callback so the block
 * is updated before the caller is told, and EndWrite unwraps that wrapper result.
 */
using System;
using System.IO;
using BreakpointTransmission.Service.Entry;
using System.Threading;

namespace BreakpointTransmission.Service {
    public class BreakpointFileWriteStream:FileStream{
        BlockEntry m_BlockEntry = null;
        /// <summary>
        /// FileMode.Open needs the file to exist already; BreakpointFileManager creates and sizes
        /// it first.
        /// </summary>
        public BreakpointFileWriteStream(string fileName, BlockEntry block,int bufferSize) 
            : base(fileName, FileMode.Open, FileAccess.Write,FileShare.Write, bufferSize){
                m_BlockEntry = block ?? throw new ArgumentNullException("block");
            this.Position = block.CurrentPosition;
        }

        public BreakpointFileWriteStream(string fileName,BlockEntry block)
            : this(fileName, block, 4096) { }

        /// <summary>
        /// The bound is checked before writing, so a rejected chunk leaves the file and the block
        /// untouched: at Position 90 with EndPosition 100, a 20-byte write reaches 110 and throws.
        /// </summary>
        public override void Write(byte[] array, int offset, int count) {
            long position = this.Position + count;
            //这里可能会出现粘包情况
            if (position > m_BlockEntry.EndPosition) {
                throw new EndOfStreamException();
            }
            base.Write(array, offset, count);
            m_BlockEntry.CurrentPosition = this.Position;
        }

        public override IAsyncResult BeginWrite(byte[] array, int offset, int numBytes, AsyncCallback userCallback, object stateObject) {
            long position = this.Position + numBytes;
            //这里可能会出现粘包情况
            if (position > m_BlockEntry.EndPosition) {
                throw new EndOfStreamException();
            }

            BreakpointWriteCallbackEventArgs eventArgs = new BreakpointWriteCallbackEventArgs() {
                Block = m_BlockEntry,
                UserState = stateObject,
                Stream = this,
                UserCallback = userCallback
            };

            // Its AsyncState is the eventArgs passed to the base BeginWrite, so the block is
            // updated even when no user callback was given.
            AsyncCallback callback = new AsyncCallback(result => {
                if (result.AsyncState != null) {
                    BreakpointWriteCallbackEventArgs args = (BreakpointWriteCallbackEventArgs)result.AsyncState;

                    args.Block.CurrentPosition = args.Stream.Position;

                    if (args.UserCallback != null) {
                        // The caller sees its own state object in the wrapper, and the base result
                        // is kept for EndWrite.
                        BreakpointAsyncResult userResult = new BreakpointAsyncResult(args.UserState,result.AsyncWaitHandle,result.CompletedSynchronously,result.IsCompleted) { InnerResult = result };
                        args.UserCallback(userResult);
                    }
                }
            });

            return base.BeginWrite(array, offset, numBytes, callback, eventArgs);
        }

        public override void EndWrite(IAsyncResult asyncResult) {
            BreakpointAsyncResult result = asyncResult as BreakpointAsyncResult;
            // Accepts either the wrapper handed to the user callback or the base result that
            // BeginWrite returned.
            base.EndWrite(result != null ? result.InnerResult : asyncResult);
        }

        /// <summary>
        /// Carries the block, the stream and the caller's callback and state through the base
        /// BeginWrite as its state object.
        /// </summary>
        private class BreakpointWriteCallbackEventArgs:EventArgs {
            public BlockEntry Block { get; set; }
            public BreakpointFileWriteStream Stream { get; set; }
            public object UserState { get; set; }
            public AsyncCallback UserCallback { get; set; }
        }

        public class BreakpointAsyncResult:IAsyncResult{
            public BreakpointAsyncResult(object state, WaitHandle handle,bool completedSynchronously, bool isCompleted) {
                this.AsyncState = state;
                this.AsyncWaitHandle = handle;
                this.CompletedSynchronously = completedSynchronously;
                this.IsCompleted = isCompleted;
            }
            public object AsyncState {
                get;
            }

            public WaitHandle AsyncWaitHandle {
                get;
            }

            public bool CompletedSynchronously {
                get;
            }

            public bool IsCompleted {
                get;
            }

            internal IAsyncResult InnerResult {
                get;
                set;
            }
        }
    }
}
