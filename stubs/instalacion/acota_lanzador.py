"""SUSTITUTO DEL SERVICIO LOCAL DE ACOTA (stand-in for ACOTA's local service).

No es ACOTA: responde solo a las peticiones que hace el complemento, a partir de lo que recibe
y de los archivos que nombra. No dibuja planos: no tiene licencia ni clave, así que las
acciones que generan planos ("plano", "proponer", "lote") responden 402 y "estado" da
puede_trabajar false. Las ventanas que se le piden se escriben en la salida y en
ventanas.txt de la carpeta de datos. Las demás acciones se siguen en unas pocas consultas hasta su resultado.

Se arranca como la instalación real: runtime/pythonw.exe acota_lanzador.py --sin-navegador.
La carpeta de datos es ACOTA_DATOS, o Dalvoro/ACOTA en la carpeta de datos del usuario; de ahí
lee el puerto (config.json, "puerto", 5174 por defecto) y ahí escribe sesion.token al arrancar.
"""
import json
import os
import re
import secrets
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

VERSION = "0.0-sustituto"
ACCIONES_CON_LICENCIA = ("plano", "proponer", "lote")
# Consultas que tarda un encargo en terminar, con su fase en cada una.
FASES = ("Leyendo el modelo", "Preparando", "Terminando")


def carpeta_datos():
    propia = (os.environ.get("ACOTA_DATOS") or "").strip()
    if propia:
        return propia
    base = os.environ.get("APPDATA") or os.environ.get("XDG_CONFIG_HOME") or os.path.expanduser("~/.config")
    return os.path.join(base, "Dalvoro", "ACOTA")


def puerto(datos):
    try:
        with open(os.path.join(datos, "config.json"), encoding="utf-8") as f:
            m = re.search(r'"puerto"\s*:\s*(\d+)', f.read())
        if m and 0 < int(m.group(1)) < 65536:
            return int(m.group(1))
    except OSError:
        pass
    return 5174


def base(ruta):
    return os.path.splitext(ruta)[0]


class Estado:
    """Lo que el servicio sabe: proyectos por carpeta, piezas dadas de alta y encargos."""

    def __init__(self):
        self.cerrojo = threading.Lock()
        self.proyectos = {}   # carpeta -> {"id", "nombre"}
        self.piezas = {}      # ruta -> estado
        self.encargos = {}
        self.siguiente = 1

    def en_curso(self):
        for e in self.encargos.values():
            if e["estado"] == "en_curso":
                return e
        return None

    def proyecto_de(self, ruta):
        return self.proyectos.get(os.path.dirname(ruta))

    def documento(self, ruta, modelo):
        r = {}
        pro = self.proyecto_de(ruta)
        if pro:
            r["proyecto"] = {"nombre": pro["nombre"], "id": pro["id"]}
        pieza = modelo or ruta
        if pieza in self.piezas:
            pz = {"estado": self.piezas[pieza]}
            plano = base(pieza) + ".slddrw"
            if os.path.isfile(plano):
                al_dia = os.path.getmtime(plano) >= os.path.getmtime(pieza) if os.path.isfile(pieza) else False
                pz["plano_existente"] = {"estado": "al_dia" if al_dia else "desactualizado", "ruta": plano}
            r["pieza"] = pz
        return r

    def nuevo(self, cuerpo):
        e = {"id": str(self.siguiente), "accion": cuerpo.get("accion", ""), "ruta": cuerpo.get("ruta", ""),
             "modelo": cuerpo.get("modelo", ""), "pid": cuerpo.get("pid"), "estado": "en_curso",
             "fase": "En cola", "mensaje": os.path.basename(cuerpo.get("ruta", "")), "avance": 0.0, "paso": 0}
        self.siguiente += 1
        self.encargos[e["id"]] = e
        return e

    def avanzar(self, e):
        if e["estado"] != "en_curso":
            return
        if not os.path.isfile(e["ruta"]):
            e.update(estado="error", fase="Error", mensaje="No se encuentra el archivo: " + e["ruta"])
            return
        if e["paso"] < len(FASES):
            e["fase"] = FASES[e["paso"]]
            e["paso"] += 1
            e["avance"] = round(e["paso"] / (len(FASES) + 1), 3)
            return
        e.update(estado="ok", fase="Hecho", avance=1.0, resultado=self.resultado(e))
        e["mensaje"] = os.path.basename(e["ruta"])

    def resultado(self, e):
        ruta, accion = e["ruta"], e["accion"]
        carpeta = os.path.dirname(ruta)
        if accion == "anadir":
            nombre = os.path.basename(carpeta) or carpeta
            self.proyectos.setdefault(carpeta, {"id": str(len(self.proyectos) + 1), "nombre": nombre})
            # El conjunto con sus piezas: las de su carpeta.
            for f in [ruta] + [os.path.join(carpeta, x) for x in os.listdir(carpeta) if x.lower().endswith(".sldprt")]:
                self.piezas.setdefault(f, "sin_ficha")
        pro = self.proyecto_de(ruta)
        r = {"proyecto": pro["id"] if pro else ""}
        if accion in ("revisar", "exportar"):
            r["plano"] = ruta
        if accion == "dxf_maquina":
            r["destino"] = os.path.join(carpeta, "DXF")
            os.makedirs(r["destino"], exist_ok=True)
        return r


def publico(e):
    return {k: v for k, v in e.items() if k not in ("paso", "pid")}


class Servicio(BaseHTTPRequestHandler):
    estado = None
    token = ""

    def log_message(self, *args):
        pass

    def responder(self, codigo, datos):
        cuerpo = json.dumps(datos, ensure_ascii=False).encode("utf-8")
        self.send_response(codigo)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(cuerpo)))
        self.end_headers()
        self.wfile.write(cuerpo)

    def cuerpo(self):
        n = int(self.headers.get("Content-Length") or 0)
        try:
            d = json.loads(self.rfile.read(n).decode("utf-8") or "{}") if n else {}
        except ValueError:
            d = {}
        return d if isinstance(d, dict) else {}

    def atender(self, metodo):
        if self.headers.get("X-ACOTA-Token") != self.token:
            return self.responder(403, {"detail": "Token de sesión no válido", "codigo": "token"})
        ruta = self.path.split("?")[0].rstrip("/")
        datos = self.cuerpo() if metodo == "POST" else {}
        est = self.estado
        with est.cerrojo:
            if metodo == "GET" and ruta == "/api/salud":
                return self.responder(200, {"servicio": "acota", "version": VERSION})
            if metodo == "GET" and ruta == "/api/complemento/estado":
                e = est.en_curso()
                return self.responder(200, {
                    "puede_trabajar": False,
                    "licencia": {"tipo": "sin_licencia", "dias_restantes": 0, "titular": ""},
                    "version": VERSION, "encargo": publico(e) if e else None})
            if metodo == "POST" and ruta == "/api/complemento/documento":
                return self.responder(200, est.documento(datos.get("ruta", ""), datos.get("modelo", "")))
            if metodo == "POST" and ruta == "/api/complemento/ventana":
                linea = json.dumps(datos, ensure_ascii=False)
                print("ventana:", linea, flush=True)
                with open(os.path.join(carpeta_datos(), "ventanas.txt"), "a", encoding="utf-8") as f:
                    f.write(linea + "\n")
                return self.responder(200, {"abierta": datos.get("vista") or datos.get("accion") or ""})
            if metodo == "POST" and ruta == "/api/complemento/encargo":
                if datos.get("accion") in ACCIONES_CON_LICENCIA:
                    return self.responder(402, {"detail": "Sin licencia: ACOTA no genera planos"})
                if est.en_curso():
                    return self.responder(409, {"detail": "ACOTA ya está trabajando en otro encargo"})
                return self.responder(200, publico(est.nuevo(datos)))
            m = re.fullmatch(r"/api/complemento/encargo/([^/]+)(/cancelar)?", ruta)
            if m and m.group(1) in est.encargos:
                e = est.encargos[m.group(1)]
                if metodo == "POST" and m.group(2):
                    if e["estado"] == "en_curso":
                        e.update(estado="cancelado", fase="Cancelado")
                    return self.responder(200, publico(e))
                if metodo == "GET" and not m.group(2):
                    est.avanzar(e)
                    return self.responder(200, publico(e))
            return self.responder(404, {"detail": "No encontrado: " + ruta})

    def do_GET(self):
        self.atender("GET")

    def do_POST(self):
        self.atender("POST")


def main():
    datos = carpeta_datos()
    os.makedirs(datos, exist_ok=True)
    Servicio.estado = Estado()
    Servicio.token = secrets.token_hex(16)
    servidor = ThreadingHTTPServer(("127.0.0.1", puerto(datos)), Servicio)
    with open(os.path.join(datos, "sesion.token"), "w", encoding="utf-8") as f:
        f.write(Servicio.token)
    print("ACOTA (sustituto) en 127.0.0.1:%d %s" % (servidor.server_address[1], " ".join(sys.argv[1:])), flush=True)
    servidor.serve_forever()


if __name__ == "__main__":
    main()
