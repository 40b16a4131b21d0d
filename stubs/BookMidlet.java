// Stand-in for the built-in J2ME reader that Main writes into every book: the MIDlet that the
// manifest launches, with empty classes a to m in place of the reader's own. It shows no book.
public class BookMidlet extends javax.microedition.midlet.MIDlet {
    protected void startApp() {
    }

    protected void pauseApp() {
    }

    protected void destroyApp(boolean unconditional) {
    }
}

class a {
}

class b {
}

class c {
}

class d {
}

class e {
}

class f {
}

class g {
}

class h {
}

class i {
}

class j {
}

class k {
}

class l {
}

class m {
}
