"""Named entities for Lorradex: PythonEntities imports this module and calls extract_entities."""
import json

import spacy

_nlp = None


def _model():
    # Loaded on first use and kept, since loading a spaCy model is slow.
    global _nlp
    if _nlp is None:
        _nlp = spacy.load("en_core_web_sm")
    return _nlp


def extract_entities(text):
    """Returns the text's named entities as a JSON string: {"entities": [{"text", "label"}, ...]}."""
    doc = _model()(text or "")
    return json.dumps({"entities": [{"text": e.text, "label": e.label_} for e in doc.ents]}, ensure_ascii=False)
