/*
 * Scans a byte stream one byte at a time with a table-driven state machine that recognises two
 * kinds of frame. Command frames have their command byte, a high-byte-first 16-bit length and the
 * payload captured. Trace frames have their bytes accumulated in TraceData. Callers feed bytes to
 * Parse and poll foundCommand, foundTrace or seemsTrace after each one. Reset clears both lists
 * and all counters.
 */
using System.Collections.Generic;

namespace Shared
{
    public class Parser
    {
        
        /// <summary>
        /// Rows are the five InputGroup values, columns are the current state 0 to 17, and each
        /// entry is the next state.
        /// </summary>
        readonly int[,] States = new int[,]
        { 
            {1,0,3,4,5,6,7,8,9,0,11,12,13,14,15,16,0,0},
            {0,2,3,4,5,6,7,8,9,0,11,12,13,14,15,16,0,0},
            {10,0,3,4,5,6,7,8,9,0,11,12,13,14,15,16,0,0},
            {0,0,3,4,5,6,7,8,9,0,11,12,13,14,15,17,17,0},
            {0,0,3,4,5,6,7,8,9,0,11,12,13,14,15,16,0,0}
        };

        /// <summary>
        /// Successor of each per-parameter sub-state, cycling 0→1→2→3→4→0.
        /// </summary>
        readonly int[] ParameterStates = new int[] {1, 2, 3, 4, 0};

        enum InputGroup { Zero = 0, _24, B7, D9, Other };

        public List<byte> CommandData = new List<byte>();
        public List<byte> TraceData = new List<byte>();

        public byte desired_command = 0x00;
        public byte last_command =0x00;


        int State;
        int TraceDataParametersCount;
        int ParameterLength;
        int CommandDataLength;
        int ParameterState;

        public Parser()
        {
            Reset();
        }

        public void Reset()
        {
            CommandData.Clear();
            TraceData.Clear();
            State = TraceDataParametersCount = ParameterLength = CommandDataLength = ParameterState = 0;
        }

        #region STATES
        public bool foundCommand()
        {
            return State == 9;
        }

        public bool foundTrace()
        {
            return State == 17;
        }
        
        public bool seemsTrace()
        {
            return State >= 10;
        }

        #endregion STATES

        public void Parse(byte oneLittleByte)
        {
            InputGroup inp;
            switch (oneLittleByte)
            {
                case 0x00:
                    inp = InputGroup.Zero;
                    break;
                case 0x24:
                    inp = InputGroup._24;
                    break;
                case 0xB7:
                    inp = InputGroup.B7;
                    break;
                case 0xD9:
                    inp = InputGroup.D9;
                    break;
                default:
                    inp = InputGroup.Other;
                    break;
            }

            // Only the four listed byte values have their own row; every other byte uses the Other
            // row.
            State = States[(int)inp, State];
            switch (State)
            {
                case 6:
                    last_command = oneLittleByte;
                    break;
                case 7:
                    // The length arrives high byte first: 0x01 followed by 0x02 gives 0x0102,
                    // which is 258.
                    CommandDataLength = oneLittleByte;
                    break;
                case 8:
                    CommandDataLength <<= 8;
                    CommandDataLength |= oneLittleByte;
                    CommandData.Clear();
                    break;
                case 9:
                    // While bytes remain, each one is stored and State drops back to 8, so the
                    // next byte goes through the state-8 transition again. Once the count is 0,
                    // the byte that lands here is not stored and State stays 9. With length 2, the
                    // two payload bytes are stored and the third byte is what leaves foundCommand
                    // true.
                    if (CommandDataLength > 0)
                    {
                        CommandData.Add(oneLittleByte);
                        CommandDataLength--;
                        State--;
                    }
                    break;
                case 15:
                    TraceDataParametersCount = oneLittleByte;
                    break;
                case 16:
                    // Advances the parameter sub-state: 1 takes a byte without storing it, 2 and 3
                    // read a high-byte-first length, and 4 consumes body bytes.
                    ParameterState = ParameterStates[ParameterState] ;
                    switch (ParameterState)
                    {
                        case 2:
                            ParameterLength = oneLittleByte;
                            break;
                        case 3:
                            ParameterLength <<= 8;
                            ParameterLength |= oneLittleByte;
                            break;
                        case 4:
                            // Length 3 steps down 3→2→1, going back to sub-state 3 each time, so
                            // exactly three body bytes are taken; lengths 0 and 1 take one byte.
                            if (ParameterLength > 1)
                            {
                                ParameterLength--;
                                ParameterState--;
                            }
                            else
                            {
                                TraceDataParametersCount--;
                                ParameterState = 0;
                            }
                            break;
                    }
                    // While parameters are pending, State goes back to 15 so the next byte is
                    // looked up from there.
                    if (TraceDataParametersCount > 0)
                    {
                        State--;
                    }
                    break;
            }
            // The test uses State after any step back, and every byte that passes it is stored,
            // whether it is a count, a length or a body byte.
            if (State > 10)
            {
                TraceData.Add(oneLittleByte);
            }
        }
    }
}
