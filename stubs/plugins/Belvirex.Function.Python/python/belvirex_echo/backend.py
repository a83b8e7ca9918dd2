# Stand-in data: a build backend kept beside the package so pip builds it without downloading one.
import base64, hashlib, os, zipfile

NAME, VERSION = "belvirex_echo", "0.1.0"
DIST_INFO = f"{NAME}-{VERSION}.dist-info"
FILES = {
    f"{NAME}.py": open(os.path.join(os.path.dirname(__file__), f"{NAME}.py"), "rb").read(),
    f"{DIST_INFO}/METADATA": f"Metadata-Version: 2.1\nName: belvirex-echo\nVersion: {VERSION}\n".encode(),
    f"{DIST_INFO}/WHEEL": b"Wheel-Version: 1.0\nGenerator: backend\nRoot-Is-Purelib: true\nTag: py3-none-any\n",
}


def build_wheel(wheel_directory, config_settings=None, metadata_directory=None):
    name = f"{NAME}-{VERSION}-py3-none-any.whl"
    record = []
    with zipfile.ZipFile(os.path.join(wheel_directory, name), "w") as wheel:
        for path, data in FILES.items():
            wheel.writestr(path, data)
            digest = base64.urlsafe_b64encode(hashlib.sha256(data).digest()).rstrip(b"=").decode()
            record.append(f"{path},sha256={digest},{len(data)}")
        wheel.writestr(f"{DIST_INFO}/RECORD", "\n".join(record + [f"{DIST_INFO}/RECORD,,"]) + "\n")
    return name
