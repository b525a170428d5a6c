using Mono.Linker;
using System;

namespace AlreTro
{
    // This object means for easy adding and removing dependency tracking records throughout usage
    // via a using() block, eg
    // using(new AnnotationsDependency(<mystore>, dep_1)) {
    //     using(new AnnotationsDependency(<mystore>, dep_2)) {
    //          .... 
    //      }
    // }
    public class AnnotationsDependency : IDisposable
    {
        private AnnotationStore store;

        public AnnotationsDependency (AnnotationStore store, object dep)
        {
            this.store = store;
            store.Push (dep);
        }

        public void Dispose ()
        {
            // Pops whatever is on top of the store, so nested instances must be disposed in
            // reverse order of creation or records get mismatched.
            store.Pop ();
        }
    }
}
