// Stand-in for the phone's MIDP API: only what BookMidlet needs to compile. It is not embedded
// and never goes into a jar; the phone supplies the real class.
package javax.microedition.midlet;

public abstract class MIDlet {
    protected abstract void startApp();

    protected abstract void pauseApp();

    protected abstract void destroyApp(boolean unconditional);
}
