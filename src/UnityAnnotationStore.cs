/*
 * Extends the linker's annotation store with a symbol type per assembly and a stub action per
 * metadata item. SetStubbed merges repeated requests for one item through
 * ChooseStubActionWhichChangesTheLeast, GetStubAction reads them back with None as the default,
 * and StubbedTokens exposes every recorded entry.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using System;
using System.Collections;
using System.Collections.Generic;

namespace AlreTro
{
    public class UnityAnnotationStore : AnnotationStore
    {
        readonly Dictionary<AssemblyDefinition, SymbolType> symbol_types = new Dictionary<AssemblyDefinition, SymbolType>();
        readonly Dictionary<IMetadataTokenProvider, StubAction> markStubbed = new Dictionary<IMetadataTokenProvider, StubAction>();

        public UnityAnnotationStore () : base()
        {
        }

        /// <summary>
        /// Stores the symbol type next to the reader that the base class keeps, so GetSymbolType
        /// can later report which kind of symbols was loaded for the assembly.
        /// </summary>
        public void AddSymbolReader (AssemblyDefinition assembly, ISymbolReader symbolReader, SymbolType symbolType)
        {
            base.AddSymbolReader (assembly, symbolReader);
            symbol_types [assembly] = symbolType;
        }

        public bool GetSymbolType (AssemblyDefinition assembly, out SymbolType symbolType)
        {
            return symbol_types.TryGetValue (assembly, out symbolType);
        }

        public void SetStubbed (IMetadataTokenProvider provider, StubAction action)
        {
            StubAction existingAction;
            if (markStubbed.TryGetValue (provider, out existingAction))
            {
                // Example: an item already marked IfNotUsed and now marked None keeps None.
                markStubbed[provider] = ChooseStubActionWhichChangesTheLeast (action, existingAction);
                return;
            }
            markStubbed.Add (provider, action);
        }

        public StubAction GetStubAction (IMetadataTokenProvider provider)
        {
            StubAction action;
            if (!markStubbed.TryGetValue (provider, out action))
                return StubAction.None;

            return action;
        }

        /// <summary>
        /// Returns the live dictionary, so entries added later show up through it.
        /// </summary>
        public IEnumerable<KeyValuePair<IMetadataTokenProvider, StubAction>> StubbedTokens
        {
            get
            {
                return markStubbed;
            }
        }

        /// <summary>
        /// Precedence runs from equal values, to None, to IfNotUsed. Two different values that are
        /// neither None nor IfNotUsed throw ArgumentException.
        /// </summary>
        public static StubAction ChooseStubActionWhichChangesTheLeast (StubAction leftAction, StubAction rightAction)
        {
            if (leftAction == rightAction)
                return leftAction;
            if (leftAction == StubAction.None)
                return leftAction;
            if (rightAction == StubAction.None)
                return rightAction;
            if (leftAction == StubAction.IfNotUsed)
                return leftAction;
            if (rightAction == StubAction.IfNotUsed)
                return rightAction;

            throw new ArgumentException ($"Unhandled value cominbation of {leftAction} and {rightAction}");
        }
    }
}
