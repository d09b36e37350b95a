"""Stand-in for the LiveCutter app's command line (the real app is not rebuilt here).

`python -m livecutter.cli gui [-c FILE]` appends its arguments and working folder to
work/gui.log, then opens a small Tk window titled LiveCutter that shows the config file.
"""
import argparse
import os
import sys


def main(argv=None):
    argv = sys.argv[1:] if argv is None else argv
    os.makedirs("work", exist_ok=True)
    with open(os.path.join("work", "gui.log"), "a", encoding="utf-8") as f:
        f.write(" ".join(argv) + " | " + os.getcwd() + "\n")
    parser = argparse.ArgumentParser(prog="livecutter")
    parser.add_argument("orden", choices=["gui"])
    parser.add_argument("-c", dest="config")
    args = parser.parse_args(argv)

    import tkinter
    root = tkinter.Tk()
    root.title("LiveCutter")
    tkinter.Label(root, text="Configuración: " + (args.config or "(ninguna)")).pack(padx=40, pady=30)
    root.mainloop()


if __name__ == "__main__":
    main()
